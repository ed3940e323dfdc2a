using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Miralor.Files;

/// <summary>
/// El equipo se quedó sin donde asegurarse: que caiga acá y no en "¿instalamos o no?", que a
/// veces la respuesta no existe.
/// </summary>
public sealed class NoServerException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Dónde conseguir lo que el canal nombra, y a quién reclamarle cuando falla.
///
/// <para>
/// No es una caché CDN ni un Range: la pieza se busca entera o no se busca, por los mismos
/// motivos por los que se verifica a pedacitos.
/// </para>
///
/// <para>
/// El servidor que funciona se recuerda y se sigue usando; el que falla cede el turno al siguiente.
/// </para>
/// </summary>
public sealed class Source : IDisposable
{
    private readonly HttpClient _http;
    private readonly TimeSpan _silence;
    private string[] _bases;
    /// <summary>El servidor que anda hoy, como índice que se toma en módulo de la lista.</summary>
    private int _best;

    public Source(IEnumerable<string> bases, TimeSpan? silence = null)
    {
        // Default silence is 25 seconds without any data arriving.
        _silence = silence ?? TimeSpan.FromSeconds(25);
        _bases = Clean(bases);

        // El timeout por petición mata a las piezas en vuelo de una tanda cuando una tarda por
        // otra razón; acá manda el silencio y cada lectura lo reinicia. Sin auto
        // descompresión, de la misma razón por la que no hay medida parcial: lo que va a mirar un
        // hash es lo que dice la red, no lo que queda después de descomprimir.
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MIRALOR-Launcher");
    }

    /// <summary>
    /// Only absolute http or https addresses are kept. Each gets exactly one trailing slash, and
    /// duplicates are dropped with the first occurrence's order kept.
    /// </summary>
    private static string[] Clean(IEnumerable<string> bases) =>
        [.. bases.Where(b => Uri.TryCreate(b, UriKind.Absolute, out var u) && u.Scheme is "https" or "http").Select(b => b.TrimEnd('/') + "/").Distinct()];

    /// <summary>
    /// Servidores que aparecen en mitad de la tanda. Se agregan sin perder el que anda hoy: lo
    /// nuevo queda adelante y lo que ya había atrás.
    /// </summary>
    public void Mirrors(IEnumerable<string> more)
    {
        // The current server is remembered by address, because indexes shift when the list is
        // rebuilt.
        var cur = _bases.Length > 0 ? _bases[_best % _bases.Length] : "";
        var next = Clean(more.Concat(_bases));
        if (next.Length == 0) return;
        _bases = next;
        // If the old server is gone, or there was none, the index falls back to 0.
        _best = Math.Max(0, Array.IndexOf(next, cur));
    }

    /// <summary>El canal del día. Empieza siempre por el primer servidor de la lista.</summary>
    public async Task<byte[]> Channel(string name, CancellationToken stop)
    {
        _best = 0;
        // The timestamp makes every request address distinct, so caches along the way cannot serve
        // an old channel. The limit is 4 MiB, over two rounds.
        return await Get($"channel/{name}.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", 4194304, 2, null, stop);
    }

    /// <summary>Si lo que anda hoy es el servidor principal o uno de los agregados.</summary>
    public bool Main => _bases.Length is 0 || (_best & int.MaxValue) % _bases.Length is 0;

    /// <summary>
    /// El manifiesto no se parsea si no es el que el canal firmó: el árbol de archivos también
    /// viene de un host al alcance de cualquiera (<see cref="Remote"/>).
    /// </summary>
    public async Task<Manifest> Manifest(Remote r, CancellationToken stop)
    {
        // The manifest may be up to 64 MiB, over four rounds.
        var b = await Get(r.Url, 67108864, 4, null, stop);
        // The hash is compared before parsing, so unsigned bytes never reach the JSON reader.
        if (Keys.Hash(b) != r.Hash) throw new InvalidDataException("the manifest is not the signed one");
        var m = JsonSerializer.Deserialize(b, FilesJson.Default.Manifest) ?? throw new InvalidDataException("manifest");
        Safe.Check(m);
        return m;
    }

    /// <summary>
    /// Una pieza, verificada antes de salir de acá. Si no se desempaqueta o el hash no la
    /// nombra, se descuenta y se pide de nuevo a otro servidor.
    /// </summary>
    public async Task<byte[]> Piece(Chunk c, Action<int> got, CancellationToken stop)
    {
        // At most four downloads happen. Failures on tries 0 to 2 retry, and a fourth failure
        // propagates.
        for (int tries = 0; ; tries++)
        {
            var raw = await Get(c.Url, c.Packed, 5, got, stop);
            try { return Packer.Unpack(raw, c); }
            catch (InvalidDataException) when (tries < 3)
            {
                got(-raw.Length); _best++;   // puede estar ahí y mal; lo que viene se toma de otro
            }
        }
    }

    private async Task<byte[]> Get(string url, int most, int rounds, Action<int>? got, CancellationToken stop)
    {
        if (_bases.Length is 0) throw new NoServerException("no server is set");
        Exception? last = null;
        // One round is one attempt per server. Between rounds the pause doubles and is capped at 8
        // seconds: 2, 4, 8, 8.
        for (int i = 0; i < rounds * _bases.Length; i++)
        {
            if (i > 0 && i % _bases.Length is 0)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(8, 1 << (i / _bases.Length))), stop);
            // The index is taken as a snapshot, so the later compare-exchange advances it only if
            // no other piece moved it meanwhile.
            int which = _best;

            // Lo recibido de un intento cortado se descuenta del progreso, porque se vuelve a bajar entero.
            int sofar = 0;
            try { return await One(_bases[(which & int.MaxValue) % _bases.Length] + url, most, n => { sofar += n; got?.Invoke(n); }, stop); }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or InvalidDataException && !stop.IsCancellationRequested)
            {
                last = ex;
                if (sofar > 0) got?.Invoke(-sofar);
                Interlocked.CompareExchange(ref _best, which + 1, which);   // pasa al siguiente, salvo que otro ya lo haya movido
            }
        }
        throw new NoServerException(url + ": " + last?.Message, last);
    }

    /// <summary>
    /// El tiempo es de silencio: cada lectura (y el encabezado) vuelve a contarlo, así que lo que
    /// anda lento pero anda entero sigue siendo bueno.
    /// </summary>
    private async Task<byte[]> One(string url, int most, Action<int> got, CancellationToken stop)
    {
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The silence timer starts here and covers the connection and the headers.
        quiet.CancelAfter(_silence);
        using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
        r.EnsureSuccessStatusCode();     // solo respuestas correctas: un error no es el archivo
        var says = r.Content.Headers.ContentLength;
        // A declared length over the limit is rejected before any body is read.
        if (says > most) throw new InvalidDataException($"{url}: {says} bytes");
        // No se mide parcial: un hash a medias dice sí y el archivo queda cortado mucho después.
        using var s = await r.Content.ReadAsStreamAsync(quiet.Token);
        // With a declared length the buffer is exact. Without one it starts at min(most, 1 MiB)
        // and doubles up to most, so 1, 2, 4 MiB.
        var buf = new byte[says ?? Math.Min(most, 1 << 20)];
        int len = 0;
        while (true)
        {
            // Once the declared length is in full, the loop stops without another read.
            if (len == buf.Length && len == says) break;
            if (len == buf.Length)
            {
                if (len >= most)
                {
                    // Lleno hasta el máximo: si todavía llega algo, es más largo de lo permitido.
                    if (await s.ReadAsync(new byte[1], quiet.Token) is 0) break;
                    throw new InvalidDataException(url + ": too long");
                }
                Array.Resize(ref buf, (int)Math.Min(most, (long)buf.Length * 2));
            }
            // Each read restarts the silence timer, so a slow but steady transfer is never cut.
            quiet.CancelAfter(_silence);
            int n = await s.ReadAsync(buf.AsMemory(len), quiet.Token);
            if (n is 0) break;
            len += n;
            got(n);
        }
        // A body shorter than declared becomes an IOException, so the caller retries on another
        // server.
        if (says is not null && len != says) throw new IOException(url + ": broken off");
        if (len != buf.Length) Array.Resize(ref buf, len);
        return buf;
    }

    /// <summary>
    /// Un archivo entero, directo a su lugar, con el hash medido mientras llega. Si es más largo
    /// de lo firmado o el hash no cierra, se prueba con otro servidor.
    /// </summary>
    public async Task File(Remote r, string to, Action<int> got, CancellationToken stop)
    {
        Exception? last = null;
        // Up to three passes over the servers are made, with a half-second pause after each
        // failure.
        for (int i = 0; i < 3 * _bases.Length; i++)
        {
            var server = _bases[(_best & int.MaxValue) % _bases.Length];
            int sofar = 0;
            try
            {
                using var quiet = CancellationTokenSource.CreateLinkedTokenSource(stop);
                quiet.CancelAfter(_silence);
                using var a = await _http.GetAsync(server + r.Url, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
                a.EnsureSuccessStatusCode();    // igual que en piezas
                using var s = await a.Content.ReadAsStreamAsync(quiet.Token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long len = 0;
                // Create truncates, so a retry overwrites whatever a failed attempt left behind.
                using (var f = System.IO.File.Create(to))
                {
                    byte[] b = new byte[1 << 16];
                    int n;
                    while ((n = await s.ReadAsync(b, quiet.Token)) > 0)
                    {
                        quiet.CancelAfter(_silence);
                        // The size check comes before the write, so the file on disk never grows
                        // past the signed size.
                        if ((len += n) > r.Size) throw new InvalidDataException("too long");
                        hash.AppendData(b, 0, n);
                        await f.WriteAsync(new ReadOnlyMemory<byte>(b, 0, n), stop);
                        sofar += n;
                        got(n);
                    }
                }
                // Both sides are lowercase hex, since Safe.IsHash accepts only lowercase.
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != r.Hash) throw new InvalidDataException("not the signed file");
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or InvalidDataException && !stop.IsCancellationRequested)
            {
                last = ex;
                got(-sofar); _best++;           // se descuenta lo bajado y se pasa al siguiente servidor
                await Task.Delay(500, stop);
            }
        }
        throw new NoServerException(r.Url + ": " + last?.Message, last);
    }

    public void Dispose() => _http.Dispose();
}
