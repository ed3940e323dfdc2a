using System.Text.Json;
using System.Text.Json.Serialization;
namespace Miralor.Files;

[JsonConverter(typeof(ChunkConverter))]
public readonly record struct Chunk( string Hash, int Size, int Packed ) : IEquatable<Chunk> {
	/// <summary>
	/// Chunks fan out under a two-character directory taken from the hash, so a hash "ab12…" maps
	/// to "c/ab/ab12…"; a hash shorter than two characters would throw here.
	/// </summary>
	public string Url => "c/" + Hash[ ..2 ] + "/" + Hash;
	/// <summary>
	/// True when the packed length equals the plain length, as in "h:100:100".
	/// </summary>
	public bool Stored => Packed == Size;
}

// Wire: the "h:plain:packed" compact string. Structured members are
// unreadable churn in manifest diffs; one string reads and diffs cleanly.
sealed class ChunkConverter : JsonConverter<Chunk> {
	public override Chunk Read( ref Utf8JsonReader r, Type _, JsonSerializerOptions __ ) {
		// A null token becomes an empty string, which then fails the three-part check.
		string[] p = ( r.GetString() ?? "" ).Split( ':' );

		// Non-numeric or overflowing sizes throw from int.Parse rather than JsonException.
		return p.Length != 3 || !Safe.IsHash( p[ 0 ] ) ? throw new JsonException( "chunk" ) : new( p[ 0 ], int.Parse( p[ 1 ] ), int.Parse( p[ 2 ] ) );
	}

	public override void Write( Utf8JsonWriter w, Chunk c, JsonSerializerOptions _ ) => w.WriteStringValue( $"{ c.Hash }:{ c.Size }:{ c.Packed }" );
}

// Everything needed to install a build: the tree, and how to chunk and
// reassemble its files.
public sealed class Manifest {
	public string Version { get; set; } = "";
	public string Os { get; set; } = "";

	// Entry executable.
	public string Start { get; set; } = "";
	public List<FileEntry> Files { get; set; } = [];

	/// <summary>
	/// Derived from the file list on every read, so it never goes out of step with Files.
	/// </summary>
	[JsonIgnore]
	public long Size => Files.Sum( f => f.Size );
}

// One file of the tree, cut into the chunks it is put together from.
public sealed class FileEntry {
	public string Path { get; set; } = "";
	public string Hash { get; set; } = "";
	public long Size { get; set; }
	public List<Chunk> Chunks { get; set; } = [];
}

// The signed pointer to a manifest or a file: where it lies, its hash, what it takes on the disk and
// what it takes to bring.
public sealed class Remote {
	public string Url { get; set; } = "";
	public string Hash { get; set; } = "";
	public long Size { get; set; }
	public long Download { get; set; }
}

// One entry of the news.
public sealed class Note {
	public string Version { get; set; } = "";
	public string Date { get; set; } = "";
	public string Ru { get; set; } = "";
	public string En { get; set; } = "";
}

// One channel's build for each platform.
public sealed class Release {
	public string Version { get; set; } = "";
	public Dictionary<string, Remote> For { get; set; } = [];
}

// What a channel ships now.
public sealed class Channel {
	public string Name { get; set; } = "";
	public string Time { get; set; } = "";
	public Release Game { get; set; } = new();
	public Release Launcher { get; set; } = new();

	public List<string> Mirrors { get; set; } = [];

	// Whether this channel needs an account.
	public string Account { get; set; } = "off";

	public string MessageRu { get; set; } = "";
	public string MessageEn { get; set; } = "";

	public List<Note> Notes { get; set; } = [];

	// The launcher version this line needs, and what it asks of it; both are only logged.
	public string Needs { get; set; } = "";
	public string Question { get; set; } = "";
}
