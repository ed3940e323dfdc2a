using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Miralor.Launcher;

/// Отчёт: zip из того, что сказал человек, среды и логов — без шага с лупой посреди разговора.
static class Report
{
    /// <summary>
    /// One client is shared. Reaching the two-minute timeout surfaces as a TaskCanceledException,
    /// which Send catches.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// Архив в памяти: это один zip, не ради него заводить временный файл.
    public static byte[] Make(string who, string words, string game)
    {
        using var mem = new MemoryStream();
        // leaveOpen true keeps mem usable after the archive is disposed.
        using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
        {
            // In Create mode only one entry may be open at a time, so this stream must close
            // before the next entry is created.
            using (var txt = new StreamWriter(zip.CreateEntry("report.txt").Open()))
            {
                txt.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm zzz}");
                txt.WriteLine("Кто: " + who);
                txt.WriteLine("Игра: " + game);
                txt.WriteLine("Лаунчер: " + Here.Version + " " + Here.Kind);
                // Shifting by 20 turns bytes into MiB, so 17179869184 bytes shows as 16384.
                txt.WriteLine($"Система: {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, " +
                              $"ядер {Environment.ProcessorCount}, память {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20} МБ");
                txt.WriteLine();
                txt.WriteLine(words);
            }
            foreach (string file in new[] { Log.File, Log.File + ".old" }.Where(File.Exists)
                                                     .Concat(Here.GameLogs()))   // и журналы игры
            {
                try
                {
                    // 4 МБ с конца — чтобы не отправлять всю историю ради одного обрыва.
                    using var src = new System.IO.FileStream(file, FileMode.Open, FileAccess.Read,
                                                            FileShare.ReadWrite | FileShare.Delete);
                    // A 10 MiB log is read from 6 MiB, which keeps its last 4 MiB. Smaller files
                    // go in whole.
                    if (src.Length > 4 << 20) src.Position = src.Length - (4 << 20);
                    using var to = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.SmallestSize).Open();
                    src.CopyTo(to);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("report: " + e.Message); }
            }
        }       // архив дописывается на Dispose — забирать байты раньше нельзя
        return mem.ToArray();
    }

    /// На сервер; в ответ — id, под которым отчёт можно сослаться в переписке.
    public static async Task<string?> Send(string site, byte[] zip)
    {
        try
        {
            using var content = new ByteArrayContent(zip);
            content.Headers.ContentType = new("application/zip");
            using var resp = await Http.PostAsync(site + "/api/launcher/report", content);
            // A non-success status and every caught failure give the same null.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return doc.RootElement.GetProperty("id").GetString();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or JsonException or KeyNotFoundException)
        {
            Log.Write("report: " + e.Message);
            return null;
        }
    }

    /// Сохранить zip на рабочий стол и вернуть путь для письма вручную.
    public static string Keep(byte[] zip)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                   $"MIRALOR_report_{DateTime.Now:MM-dd_HH-mm}.zip");
        File.WriteAllBytes(path, zip);
        return path;
    }
}
