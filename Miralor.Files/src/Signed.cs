/*
 * Holds a payload string alongside its signature string, performing no verification itself.
 */
namespace Miralor.Files;

public sealed class Signed {
	public string Payload { get; set; } = "";
	public string Signature { get; set; } = "";
}
