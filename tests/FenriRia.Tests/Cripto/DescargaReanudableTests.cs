/*
 * Tests DescargaReanudable against a local HttpListener serving a fixed 200,000-byte payload. The
 * server logs each request's Range header and can be made to ignore ranges or to cut its first
 * response after 80,000 bytes. The tests cover a full download, resuming from a partial file,
 * starting over when the server answers 200, retrying after a dropped connection, and failing when
 * attempts run out.
 */
using System.Net;
using System.Net.Sockets;
using FenriRia.Cripto;

namespace FenriRia.Tests.Cripto;

public sealed class DescargaReanudableTests : IDisposable
{
    /// <summary>
    /// Byte i is i*7 cut to a byte, so the content is not uniform and bytes out of place show up in
    /// the comparison.
    /// </summary>
    readonly byte[] _contenido = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    readonly HttpListener _servidor = new();
    readonly List<string?> _rangos = [];
    /// <summary>
    /// GetTempFileName creates an empty file; tests that need no file on disk delete it first.
    /// </summary>
    readonly string _destino = Path.GetTempFileName();
    readonly Uri _url;
    // Cómo falla el servidor: sin rangos (siempre 200 con todo) o cortando la primera respuesta a la mitad.
    bool _sinRangos, _cortarPrimera;

    public DescargaReanudableTests()
    {
        // Binding port 0 lets the OS pick a free port, which is then released for HttpListener.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _url = new Uri($"http://127.0.0.1:{puerto}/descargas/a.exe");
        _servidor.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        _servidor.Start();
        // Runs in the background for the whole test; the loop ends once Dispose closes the
        // listener.
        _ = Task.Run(Servir);
    }

    // Contesta como un servidor de descargas: 206 con el resto cuando se pide un rango, 200 con todo si no.
    async Task Servir()
    {
        while (_servidor.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { c = await _servidor.GetContextAsync(); } catch (Exception) { return; }
            string? rango = c.Request.Headers["Range"];
            lock (_rangos) _rangos.Add(rango);
            // "bytes=50000-" gives 50000; with no header, or with _sinRangos set, it sends
            // everything from 0 with status 200.
            int desde = rango is null || _sinRangos ? 0 : int.Parse(rango["bytes=".Length..].TrimEnd('-'));
            if (desde > 0) c.Response.StatusCode = 206;
            // The declared length is the full remainder, so a cut response is shorter than
            // promised and the client gets an incomplete body.
            c.Response.ContentLength64 = _contenido.Length - desde;
            if (_cortarPrimera)
            {
                // Cleared before writing, so only the first request is cut.
                _cortarPrimera = false;
                await c.Response.OutputStream.WriteAsync(_contenido.AsMemory(0, 80_000));
                await c.Response.OutputStream.FlushAsync();
                // Abort drops the connection after 80,000 bytes instead of closing it cleanly.
                c.Response.Abort();
                continue;
            }
            await c.Response.OutputStream.WriteAsync(_contenido.AsMemory(desde));
            c.Response.Close();
        }
    }

    [Fact]
    public async Task BajaElArchivoEntero()
    {
        File.Delete(_destino);

        await DescargaReanudable.Descargar(_url, _destino, CancellationToken.None);

        Assert.Equal(_contenido, await File.ReadAllBytesAsync(_destino));
        // A fresh download sends no Range header, logged as a single null.
        Assert.Equal([null], _rangos);
    }

    [Fact]
    public async Task RetomaPidiendoSoloLoQueFaltaYLoAnade()
    {
        // With 50,000 bytes already on disk, the single request must ask for "bytes=50000-".
        await File.WriteAllBytesAsync(_destino, _contenido[..50_000]);
        var avances = new List<(long, long?)>();

        // Progress reports (downloaded, total), and the last report must be 200,000 of 200,000.
        await DescargaReanudable.Descargar(_url, _destino, CancellationToken.None, new Progreso(avances.Add), 6);

        Assert.Equal(_contenido, await File.ReadAllBytesAsync(_destino));
        Assert.Equal(["bytes=50000-"], _rangos);
        Assert.Equal((_contenido.Length, _contenido.Length), avances[^1]);
    }

    [Fact]
    public async Task SiElServidorContesta200EmpiezaDeCero()
    {
        _sinRangos = true;
        await File.WriteAllBytesAsync(_destino, _contenido[..50_000]);

        // The server ignores the range and sends all 200,000 bytes; the file matching exactly
        // shows they replaced the 50,000 already there instead of being appended.
        await DescargaReanudable.Descargar(_url, _destino, CancellationToken.None);

        Assert.Equal(_contenido, await File.ReadAllBytesAsync(_destino));
    }

    [Fact]
    public async Task TrasUnCorteReintentaDesdeDondeQuedoElArchivo()
    {
        _cortarPrimera = true;
        File.Delete(_destino);

        await DescargaReanudable.Descargar(_url, _destino, CancellationToken.None);

        Assert.Equal(_contenido, await File.ReadAllBytesAsync(_destino));
        // The first request has no range, and the retry asks for a range past 0, from where the
        // cut left the file.
        Assert.Null(_rangos[0]);
        Assert.StartsWith("bytes=", _rangos[1]);
        Assert.NotEqual("bytes=0-", _rangos[1]);
    }

    [Fact]
    public async Task SinMasIntentosLanza()
    {
        _cortarPrimera = true;
        File.Delete(_destino);

        // With one attempt, the cut first response is not retried, so an IOException or a subtype
        // is thrown.
        await Assert.ThrowsAnyAsync<IOException>(() => DescargaReanudable.Descargar(_url, _destino, CancellationToken.None, null, 1));
    }

    sealed class Progreso(Action<(long, long?)> alAvanzar) : IProgress<(long Bajados, long? Total)>
    {
        public void Report((long Bajados, long? Total) valor) => alAvanzar(valor);
    }

    public void Dispose()
    {
        // Closing the listener also ends Servir's loop; the temporary file is then removed.
        _servidor.Close();
        File.Delete(_destino);
    }
}
