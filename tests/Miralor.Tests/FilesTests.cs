/*
 * Checks, without any server, the rules the file layer enforces: Safe.Check on manifest paths and
 * chunk sizes, Packer.Unpack on size, Brotli format and hash, and Keys.Read on the channel
 * signature.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Miralor.Files;

namespace Miralor.Tests;

/// The rules that the Files part rests on.
public class FilesTests
{
    /// <summary>
    /// A one-file manifest whose Size is the sum of its chunks' sizes, so only the path and the
    /// chunks given decide whether Check passes.
    /// </summary>
    static Manifest One(string path, params Chunk[] chunks) => new()
    {
        Version = "1.0", Start = "game",
        Files = [new FileEntry { Path = path, Hash = new string('a', 64), Size = chunks.Sum(c => (long)c.Size), Chunks = [.. chunks] }],
    };

    /// <summary>
    /// A chunk of Size 100 with Packed 100, which is valid on its own.
    /// </summary>
    static readonly Chunk Good = new(new string('b', 64), 100, 100);

    [Fact]
    public void Check_refuses_a_bad_path_or_chunk()
    {
        Safe.Check(One("data/world.pak", Good));
        // Bad paths include parent steps, absolute or drive paths, backslashes, empty or "."
        // segments, and the .miralor folder, also in other case or with a trailing dot and space.
        foreach (var bad in new[] { "../x", "/etc/passwd", "a\\b", "c:/x", "a//b", ".miralor/installed.json", "data/./x", ".MIRALOR/installed.json", "a/.miralor. /x" })
            Assert.Throws<InvalidDataException>(() => Safe.Check(One(bad, Good)));
        Assert.Throws<InvalidDataException>(() => Safe.Check(One("x", Good with { Size = 4194305, Packed = 10 })));
        // A packed size larger than the plain size is refused.
        Assert.Throws<InvalidDataException>(() => Safe.Check(One("x", Good with { Packed = 101 })));
        var m = One("x", Good);
        m.Files[0].Size = 99;   // chunks that don't add up to the file
        Assert.Throws<InvalidDataException>(() => Safe.Check(m));
    }

    [Fact]
    public void Unpack_refuses_a_wrong_piece_and_unpacks_brotli()
    {
        var plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("the same line again\n", 100)));
        var packed = new byte[plain.Length];
        // Quality 5, window 22. The output buffer is only as long as the plain text, so this
        // passes only if the text actually shrinks.
        Assert.True(BrotliEncoder.TryCompress(plain, packed, out int n, 5, 22));
        var c = new Chunk(Keys.Hash(plain), plain.Length, n);
        Assert.Equal(plain, Packer.Unpack(packed[..n], c));
        // Packed equal to Size means the bytes are taken as they are, with no Brotli step.
        Assert.Equal(plain, Packer.Unpack(plain, c with { Packed = plain.Length }));
        Assert.Throws<InvalidDataException>(() => Packer.Unpack(packed[..(n - 1)], c));                  // wrong size
        Assert.Throws<InvalidDataException>(() => Packer.Unpack(plain[..n], c));                         // not Brotli
        var other = (byte[])plain.Clone();
        other[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => Packer.Unpack(other, c with { Packed = plain.Length })); // not the hash
    }

    [Fact]
    public void Read_refuses_a_line_signed_by_another_key()
    {
        using var ours = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var theirs = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = JsonSerializer.Serialize(new Channel { Name = "test", Game = new Release { Version = "2.0" } }, FilesJson.Default.Channel);
        // Signs the UTF-8 bytes of the payload with SHA-256 and wraps payload and base64 signature
        // in Signed.
        byte[] Signed(ECDsa k) => JsonSerializer.SerializeToUtf8Bytes(new Signed { Payload = payload,
            Signature = Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)) }, FilesJson.Default.Signed);
        // Read takes the public key as base64 SubjectPublicKeyInfo.
        var open = Convert.ToBase64String(ours.ExportSubjectPublicKeyInfo());
        Assert.Equal("2.0", Keys.Read(Signed(ours), open).Game.Version);
        Assert.Throws<InvalidDataException>(() => Keys.Read(Signed(theirs), open));
    }
}
