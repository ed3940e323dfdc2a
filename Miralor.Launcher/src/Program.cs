using Avalonia;
using System.IO.Pipes;

namespace Miralor.Launcher;

static class Program
{
    /// <summary>
    /// Starts with an empty handler, so Called() never throws on null when nothing has subscribed.
    /// </summary>
    public static event Action Called = () => { };

    /// <summary>
    /// The name comes from a hash of the data folder, so only copies sharing that folder and its
    /// lock can signal each other.
    /// </summary>
    static string Pipe => "miralor-launcher-" +
        Miralor.Files.Keys.Hash(System.Text.Encoding.UTF8.GetBytes(Here.Data)).Substring(0, 12);

    [STAThread]
    public static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("broken: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Log.Write("lost: " + e.Exception);
        if (Here.Has("--version"))
        {
            Console.WriteLine(Here.Version);
            return 0;
        }
        // первая строка — версия и среда: в отчёте лога достаточно, без вопросов
        Log.Write($"MIRALOR Launcher {Here.Version} {Here.Kind}, {Environment.OSVersion.VersionString}");
        // замена встала само: ждёт смерти прежнего, забирает режим (там он жил без примеси), поднимается
        if (args is [_, _, _, .. var order] && args[0] == "--replace")
        {
            Here.TakePlace(args[1], int.Parse(args[2]), order);
            return 0;
        }
        FileStream? gate = null;
        // Retries every 250 ms. The running copy is signalled only once, on the fifth failure,
        // about a second in. After 22 failures, roughly five seconds, the exit code is 1.
        for (int i = 0; gate == null; i++)
        {
            try
            {
                gate = new FileStream(Path.Combine(Here.Data, "launcher.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                if (i == 4 && Call()) return 0;             // старшая жива и услышала — уходим
                if (i > 20) return 1;
                Thread.Sleep(250);
            }
        }
        // The lock stays held with FileShare.None until the desktop lifetime returns.
        using (gate)
        {
            if (Here.Settle()) return 0;                    // уже жив где-то ещё, мы лишние
            Here.Tidy();
            Task.Run(Listen);                               // второй, кто запустил лаунчер, слышит окно
            return AppBuilder.Configure<App>().UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
        }
    }

    static bool Call()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.Out);
            pipe.Connect(700);
            pipe.WriteByte(1);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static async Task Listen()
    {
        for (; ; )
        {
            // Only one instance exists at a time, and a new one is made after each connection.
            // Every connection raises Called once, whatever was written. The caller's byte is read
            // first, so the pipe closes only after its write has arrived.
            using var pipe = new NamedPipeServerStream(Pipe, PipeDirection.In,
                1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = await pipe.ReadAsync(new byte[1]);
            Called();
        }
    }
}
