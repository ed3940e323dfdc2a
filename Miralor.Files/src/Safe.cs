using System.Buffers;
using System.Collections.Frozen;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;

namespace Miralor.Files;

/// <summary>
/// Valida los paths del manifiesto y de la caché antes de tocar el disco. Los paths vienen de
/// un archivo que cualquiera puede editar en el repositorio: escapar de la raíz o colarse en
/// la carpeta de control sería borrar cualquier cosa del disco del equipo.
/// </summary>
public static class Safe
{
    /// <summary>Un hash SHA‑256 en hexadecimal en minúsculas, de cualquier fuente, no solo el del canal.</summary>
    public static bool IsHash(string h) => h is { Length: 64 } && h.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// A path passes only if it is relative and separated by forward slashes. Backslashes, colons
    /// and a leading slash are refused outright. No segment may be empty, ".", ".." or ".miralor",
    /// at any depth. ".miralor" is matched in any case and with trailing dots or spaces, because a
    /// file system that ignores case, or Windows, which drops those, opens it as the same folder.
    /// </summary>
    public static bool IsPath(string p) =>
        !string.IsNullOrEmpty(p)
        && !p.Contains('\\') && !p.Contains(':') && !p.StartsWith('/')
        && p.Split('/').All(s => s.Length > 0 && s is not "." and not ".."
                                 && !s.TrimEnd('.', ' ').Equals(".miralor", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first bad entry throws instead of being skipped, so a manifest is used whole or not at
    /// all.
    /// </summary>
    public static void Check(Manifest m)
    {
        if (string.IsNullOrEmpty(m.Version) || !IsPath(m.Start)) throw new InvalidDataException("manifest");
        // A file's chunk sizes must add up exactly to its size, so 4194304 + 100 gives 4194404.
        // Each chunk is 1 to 4194304 bytes unpacked, with a packed size above zero and no larger
        // than the unpacked one. A file with no chunks passes only with size 0.
        foreach (var f in m.Files)
            if (!IsPath(f.Path) || !IsHash(f.Hash) || f.Size < 0 || f.Chunks.Sum(c => (long)c.Size) != f.Size
                || f.Chunks.Any(c => c.Size is <= 0 or > 4194304 || c.Packed is <= 0 || c.Packed > c.Size))
                throw new InvalidDataException("manifest: " + f.Path);
    }
}

/// <summary>
/// Reglas aparte para poder probarlas: cómo se escribe un pedazo y cómo se desempaqueta y
/// comprueba lo que llega.
/// </summary>
public static class Packer
{
    /// <summary>Escribe a un archivo hermano temporal y lo mueve encima, para no dejar nada a medias.</summary>
    public static void Write(string path, ReadOnlySpan<byte> data, bool sure = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Eight random hex characters keep two writers of the same path from sharing one temp
        // file.
        var to = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        using (var f = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            f.Write(data);
            // With sure set, the flush also goes through to the disk, not just the OS cache.
            f.Flush(sure);
        }
        // The move overwrites the target, so readers see the old file or the new one, never a
        // half.
        File.Move(to, path, true);
    }

    /// <summary>Lo que viene de la red: se descomprime si hace falta y se comprueba contra el hash del pedazo.</summary>
    public static byte[] Unpack(byte[] data, Chunk c)
    {
        // The length is checked before decompressing, so a wrong piece fails cheaply.
        if (data.Length != c.Packed) throw new InvalidDataException("the size of a piece");
        var raw = data;
        if (!c.Stored)
        {
            // The output buffer is exactly Size, so output that would run longer makes
            // TryDecompress fail.
            raw = new byte[c.Size];
            if (!BrotliDecoder.TryDecompress(data, raw, out int n) || n != c.Size)
                throw new InvalidDataException("a piece does not unpack");
        }
        return Keys.Hash(raw) == c.Hash ? raw : throw new InvalidDataException("a piece is not the one asked for");
    }
}
