using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
namespace Miralor.Files;
/// <summary>There is not enough free space on the disk for the update.</summary>
public sealed class NoSpaceException(long Need, long Free) : Exception
{
    public long Need { get; } = Need;
    public long Free { get; } = Free;
}

/// <summary>
/// Something else holds a file that we want to replace, usually the running game.
/// </summary>
public sealed class BusyException(string path, Exception inner) : Exception(path, inner);
/// <summary>What is happening and how far it has come.</summary>
public readonly record struct Progress(Step Step, long Done, long All);

/// <summary>
/// Brings one game folder to the manifest of a channel.
///
/// The new files are first gathered as parts beside the old ones. The intent is written
/// before the files are put in place, so an interrupted install is carried on later,
/// and the manifest of the installed version is written last.
/// <para>
/// A part that is already whole is not gathered again. A chunk that already lies
/// whole on disk is copied, and any other chunk is downloaded at most once.
/// </para>
/// The chunks are downloaded in parallel.
/// </summary>
public sealed class Installer(string root)
{
    public string Root { get; } = root;
    /// <summary>A running installation holds its files, replacing them must not happen while it runs.</summary>
    public Func<bool>? Held { get; init; }

    private string Own => Path.Combine(root, ".miralor");

    private string Parts => Path.Combine(Own, "new");
    private string InstalledFile => Path.Combine(Own, "installed.json");
    private string CommitFile => Path.Combine(Own, "commit.json");
    private string At(FileEntry f) => Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar));
    private string Part(string hash) => Path.Combine(Parts, hash);
    private Manifest? _installed;
    private bool _read;

    /// <summary>The manifest of the installed version; null when there is none.</summary>
    public Manifest? Installed
    {
        get
        {
            if (_read) return _installed;
            _read = true;
            return _installed = Read(InstalledFile);
        }
    }



    private static Manifest? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var m = JsonSerializer.Deserialize(File.ReadAllBytes(path), FilesJson.Default.Manifest);
            if (m is not null) Safe.Check(m);
            return m;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Is everything of it exactly in its place? No look at the bytes is needed for that.</summary>
    public bool Whole()
    {
        var m = Installed;
        return m is not null && !File.Exists(CommitFile) &&
            m.Files.All(f => Length(At(f)) == f.Size);
    }

    private static long Length(string path)
    {
        var i = new FileInfo(path);
        return i is { Exists: true } ? i.Length : -1;
    }

    /// <summary>
    /// Brings the game folder to the target manifest. <paramref name="say"/> gets the progress of it
    /// and must be fast, it is called often.
    /// </summary>
    public async Task Update(Manifest target, Source source, bool deep, Action<Progress> say, CancellationToken stop)
    {
        // What is given from outside is not trusted: a manifest with ../ or an absolute name would hash and write outside of the folder.
        Safe.Check(target);
        Finish();
        Directory.CreateDirectory(Parts);
        Hide();

        var old = Installed;
        var had = (old?.Files ?? []).ToDictionary(f => f.Path, f => f);
        var need = new List<FileEntry>();
        long looked = 0, all = target.Size;
        // Without deep, a file is judged by its size and the recorded hash, so a modified file of the same size stays. Deep computes the hash over every file.
        foreach (var f in target.Files)
        {
            stop.ThrowIfCancellationRequested();
            var same = Length(At(f)) == f.Size &&
                (deep
                    ? await HashOf(At(f), n => say(new Progress(Step.Look, looked += n, all)), stop) == f.Hash
                    : had.TryGetValue(f.Path, out var o) && o.Hash == f.Hash);
            if (!same) need.Add(f);
            if (!deep) say(new Progress(Step.Look, looked += f.Size, all));
        }

        // The parts that are missing, once. Empty files have no part at all.
        var parts = need.Where(f => f.Size > 0).DistinctBy(f => f.Hash).ToList();
        // Parts of an earlier run that the target no longer needs are deleted, so they don't take
        // space from the check below. Parts that are still needed stay and are reused.
        foreach (var p in Directory.EnumerateFiles(Parts))
            if (parts.All(f => f.Hash != Path.GetFileName(p))) File.Delete(p);

        // The reserve is 50 MiB on top of the missing bytes. A part already partly on disk counts
        // only its rest: a 10 MiB part with 4 MiB present needs 6 MiB, and an absent part counts
        // its whole size because Length gives -1 there and Math.Max lifts it to 0.
        var needed = parts.Sum(f => f.Size - Math.Max(0, Length(Part(f.Hash)))) + 50L * 1024 * 1024;
        var free = Free(root);
        if (free < needed) throw new NoSpaceException(needed, free);

        // Where each chunk already lies whole on disk; such a chunk is copied, not downloaded.
        var local = new Dictionary<string, (string Path, long At, int Size)>();
        // The old files come first, so TryAdd keeps an old file's position when both manifests
        // name the same chunk. A file whose size differs from the manifest is skipped, because its
        // chunk offsets can't be trusted.
        foreach (var file in (old?.Files ?? []).Concat(target.Files))
        {
            long at = 0;
            var p = At(file);
            if (Length(p) != file.Size) continue;
            foreach (var c in file.Chunks)
            {
                local.TryAdd(c.Hash, (p, at, c.Size));
                at += c.Size;
            }
        }

        // Each part is filled from what is already local; what is missing is noted for download.
        // Drawing the file straight in could overwrite the chunks after it.
        var take = new Dictionary<string, (Chunk Piece, List<(FileEntry File, long At)> Seats)>();
        long gathered = 0, measure = parts.Sum(f => f.Size);
        foreach (var part in parts)
        {
            // Only a part of the full size is checked chunk by chunk. Any other part is resized to
            // the target size and filled again, which keeps the chunks that can be copied.
            var whole = Length(Part(part.Hash)) == part.Size;
            using var out_ = File.OpenHandle(Part(part.Hash), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None);
            if (!whole) RandomAccess.SetLength(out_, part.Size);
            long at = 0;
            foreach (var c in part.Chunks)
            {
                stop.ThrowIfCancellationRequested();
                // The && binds before ||, so a whole part falls through to Copy for a chunk that
                // fails the check.
                if (whole && Holds(out_, at, c) || Copy(out_, at, c, local))
                    say(new Progress(Step.Gather, gathered += c.Size, measure));
                else
                {
                    // A chunk is downloaded once per hash, and every position where that hash
                    // occurs, in any part, is recorded for it.
                    if (!take.TryGetValue(c.Hash, out var w)) take[c.Hash] = w = (c, []);
                    w.Seats.Add((part, at));
                }
                at += c.Size;
            }
        }

        // Download progress counts packed bytes, while Gather counts unpacked chunk sizes, so the
        // two totals differ.
        var total = take.Values.Sum(w => (long)w.Piece.Packed);
        long got = 0;
        say(new Progress(Step.Download, 0, total));
        await Parallel.ForEachAsync(take.Values, new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = stop },
            async (w, t) =>
            {
                // The chunk is kept in memory: it may go to several seats.
                var piece = await source.Piece(w.Piece, n => say(new Progress(Step.Download, Interlocked.Add(ref got, n), total)), t);
                foreach (var (f, at) in w.Seats)
                {
                    // Each write opens its own handle with FileShare.ReadWrite, so parallel tasks
                    // can write different offsets of the same part.
                    using var out_ = File.OpenHandle(Part(f.Hash), FileMode.Open,
                        FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None);
                    RandomAccess.Write(out_, piece, at);
                }
            });

        say(new Progress(Step.Finish, 0, 1));
        stop.ThrowIfCancellationRequested();
        // The parts must be on the disk before the intent is written.
        foreach (var part in parts)
        {
            using var flush = File.OpenHandle(Part(part.Hash), FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite);
            RandomAccess.FlushToDisk(flush);
        }

        NotHeld();
        // Each file that will be replaced is opened once without sharing. The intent is written
        // only when none of them is held, so a running game stops the update before any file is
        // touched.
        foreach (var f in need) if (File.Exists(At(f))) Guard(At(f), p => File.Open(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());

        // The commit file holds the whole target. If it is present, Finish carries the commit on
        // at the next Update, and Whole reports false.
        Packer.Write(CommitFile, JsonSerializer.SerializeToUtf8Bytes(target, FilesJson.Default.Manifest), true);
        // From here on the intent holds, even when the program gets killed in the middle of it.
        Commit(target, need);
        say(new Progress(Step.Finish, 1, 1));
    }

    /// <summary>Carries the intent of an earlier Install on: takes the files out of the parts and removes the part folder.</summary>
    public void Finish()
    {
        var intent = Read(CommitFile);
        if (intent is null) { if (File.Exists(CommitFile)) File.Delete(CommitFile); return; }
        NotHeld();
        // Only files whose part still exists, or that are empty, are placed again. A file whose
        // part was already moved in an earlier attempt is left as it is.
        Commit(intent, intent.Files.Where(f => f.Size == 0 || File.Exists(Part(f.Hash))).ToList());
    }

    /// <summary>Replacing files must not happen while the game runs.</summary>
    private void NotHeld()
    {
        if (Held?.Invoke() ?? false) throw new BusyException(root, new IOException("the game runs"));
    }

    /// <summary>The final stage of an installation, which can be continued at any point of it.</summary>
    private void Commit(Manifest m, List<FileEntry> changed)
    {
        // Paths are compared without case, so a file whose name only changes case is not removed
        // after its new version is written.
        var should = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Files of the old manifest that the target lacks are removed first. Installed is still
        // the old manifest here, because it is replaced only after the files are placed.
        foreach (var f in Installed?.Files ?? []) if (!should.Contains(f.Path)) Remove(f);

        // Each file from its part.
        // The last file that needs a part moves it instead of copying it.
        for (var i = 0; i < changed.Count; i++)
        {
            var f = changed[i];
            var p = At(f);
            var part = Part(f.Hash);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            if (f.Size == 0) Guard(p, path => File.WriteAllBytes(path, []));
            else if (File.Exists(part))
            {
                // A part shared by several files is copied for all but its last user, which then
                // moves it. Moving it earlier would leave the later files without a source.
                if (changed.Skip(i + 1).Any(x => x.Hash == f.Hash))
                    Guard(p, path => File.Copy(part, path, overwrite: true));
                else Guard(p, path => File.Move(part, path, overwrite: true));
            }
        }
        // installed.json is written before commit.json is deleted. If the program is killed
        // between the two, the next Finish only repeats the work.
        Packer.Write(InstalledFile, JsonSerializer.SerializeToUtf8Bytes(m, FilesJson.Default.Manifest), true);
        _installed = m; _read = true;
        File.Delete(CommitFile);
        // The parts folder is deleted last, together with any part that no file used.
        if (Directory.Exists(Parts)) Directory.Delete(Parts, recursive: true);
    }

    // A file that cannot be changed is retried a few times, with a short wait between,
    // and then given up with a BusyException.
    private static void Guard(string path, Action<string> act)
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                // A read-only file is made writable first, so it can be replaced or deleted.
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(path, FileAttributes.Normal);
                act(path);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file that stays busy is retried 10 times at 200 ms, about two seconds in all,
                // and then BusyException is thrown.
                if (tries >= 10)
                    throw new BusyException(path, e);
                Thread.Sleep(200);
            }
        }
    }

    private void Remove(FileEntry f)
    {
        var p = At(f);
        if (File.Exists(p)) Guard(p, File.Delete);
        // The empty folders after it, but not the folder itself.
        for (var d = Path.GetDirectoryName(p); d is not null && d.Length > root.TrimEnd(Path.DirectorySeparatorChar).Length
            && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any(); d = Path.GetDirectoryName(d))
            Directory.Delete(d);
    }

    /// <summary>Takes out everything we put in. Anything else in the folder is the player's, and it stays.</summary>
    public void Uninstall()
    {
        // Files named only by a pending intent are removed too, because they may already have been
        // placed.
        foreach (var f in (Installed?.Files ?? []).Concat(Read(CommitFile)?.Files ?? [])) Remove(f);
        if (Directory.Exists(Own)) Directory.Delete(Own, recursive: true);
        // Root is deleted only when it is empty, so anything of the player's keeps the folder.
        if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        _installed = null; _read = true;
    }

    /// <summary>Out of the player's way.</summary>
    private void Hide() => new DirectoryInfo(Own).Attributes |= FileAttributes.Hidden;



    /// <summary>Is the part of the file the chunk there, byte for byte.</summary>
    private static bool Holds(SafeFileHandle h, long at, Chunk c)
    {
        var d = new byte[c.Size];
        return Fill(h, d, at) && Keys.Hash(d) == c.Hash;
    }

    /// <summary>
    /// Copies the chunk from the bytes that are already local.
    /// What is copied is checked of its own, because the local file may have changed.
    /// </summary>
    private static bool Copy(SafeFileHandle to, long at, Chunk c, Dictionary<string, (string Path, long At, int Size)> local)
    {
        // The size must match as well as the hash, so a byte array of the wrong size is never
        // hashed or written.
        if (!local.TryGetValue(c.Hash, out var seat) || seat.Size != c.Size) return false;
        try
        {
            using var from = File.OpenHandle(seat.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var d = new byte[c.Size];
            // The bytes are hashed again, because the source file may have changed since its size
            // was checked.
            if (!Fill(from, d, seat.At) || Keys.Hash(d) != c.Hash) return false;
            RandomAccess.Write(to, d, at);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } // Another source then.
    }

    /// <summary>
    /// A read may return less than asked, so the reads are carried on until the whole chunk is there.
    /// Reaching the end of the file gives false.
    /// </summary>
    private static bool Fill(SafeFileHandle h, byte[] d, long at)
    {
        for (int got = 0; got < d.Length;)
        {
            var n = RandomAccess.Read(h, d.AsSpan(got), at + got);
            // A read of 0 means the end of the file; a short file can't hold the chunk.
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>The hash of a file, '' when it cannot be read. Meeting it with the manifest is the way of telling it is whole.</summary>
    private static async Task<string> HashOf(string path, Action<int> say, CancellationToken stop)
    {
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                1024 * 1024, useAsync: true);
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var b = new byte[1024 * 1024];
            for (int n; (n = await s.ReadAsync(b, stop)) > 0;)
            {
                h.AppendData(b, 0, n);
                say(n);
            }
            return Convert.ToHexStringLower(h.GetHashAndReset());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; } // Unreadable counts as changed.
    }


    /// <summary>Free space on the disk of a folder (which may not exist yet).</summary>
    public static long Free(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder);
            // The drive with the longest matching root wins, so a drive mounted inside another
            // drive's folder is chosen over that drive.
            return DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault()?.AvailableFreeSpace ?? long.MaxValue;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return long.MaxValue; } // Unknown, then no check.
    }
}

public static class Keys
{
    /// <summary>
    /// Reads a channel note and checks that it is signed with our key.
    /// What comes from the outside is otherwise no proof that the game is the game.
    /// </summary>
    public static Channel Read(byte[] signed, string publicKey)
    {
        var w = JsonSerializer.Deserialize<Signed>(signed, FilesJson.Default.Signed) ?? throw new InvalidDataException("channel");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // The payload is verified as UTF-8 text exactly as received, and it is parsed only after
        // the signature holds.
        var ok = key.VerifyData(Encoding.UTF8.GetBytes(w.Payload), Convert.FromBase64String(w.Signature), HashAlgorithmName.SHA256);
        return ok
            ? JsonSerializer.Deserialize<Channel>(w.Payload, FilesJson.Default.Channel) ?? throw new InvalidDataException("channel")
            : throw new InvalidDataException("the signature of the channel is not ours");
    }
    public static string Hash(ReadOnlySpan<byte> d) => Convert.ToHexStringLower(SHA256.HashData(d));
}
