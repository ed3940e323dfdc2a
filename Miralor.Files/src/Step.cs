/*
 * Declares four named stages with explicit values 0 through 3, in order.
 */
namespace Miralor.Files;

public enum Step
{
    Look = 0,
    Gather = 1,
    Download = 2,
    Finish = 3,
}
