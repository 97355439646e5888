using System.Net;
using System.Net.Sockets;
using FenriRia.Cripto;

namespace FenriRia.Tests.Cripto;

public sealed class DescargaReanudableTests : IDisposable
{
    readonly byte[] _contenido = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    readonly HttpListener _servidor = new();
    readonly List<string?> _rangos = [];
    readonly string _destino = Path.GetTempFileName();
    readonly Uri _url;

    public DescargaReanudableTests()
    {
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _url = new Uri($"http://127.0.0.1:{puerto}/descargas/a.exe");
        _servidor.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        _servidor.Start();
        _ = Task.Run(Servir);
    }

    // Contesta como un servidor de descargas: 206 con el resto cuando se pide un rango, 200 con todo si no.
    async Task Servir()
    {
        while (_servidor.IsListening)
        {
            HttpListenerContext c;
            try { c = await _servidor.GetContextAsync(); } catch (Exception) { return; }
            string? rango = c.Request.Headers["Range"];
            lock (_rangos) _rangos.Add(rango);
            int desde = rango is null ? 0 : int.Parse(rango["bytes=".Length..].TrimEnd('-'));
            if (rango is not null) c.Response.StatusCode = 206;
            c.Response.ContentLength64 = _contenido.Length - desde;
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
        Assert.Equal([null], _rangos);
    }

    [Fact]
    public async Task RetomaPidiendoSoloLoQueFaltaYLoAnade()
    {
        await File.WriteAllBytesAsync(_destino, _contenido[..50_000]);
        var avances = new List<(long, long?)>();

        await DescargaReanudable.Descargar(_url, _destino, CancellationToken.None, new Progreso(avances.Add), 6);

        Assert.Equal(_contenido, await File.ReadAllBytesAsync(_destino));
        Assert.Equal(["bytes=50000-"], _rangos);
        Assert.Equal((_contenido.Length, _contenido.Length), avances[^1]);
    }

    sealed class Progreso(Action<(long, long?)> alAvanzar) : IProgress<(long Bajados, long? Total)>
    {
        public void Report((long Bajados, long? Total) valor) => alAvanzar(valor);
    }

    public void Dispose()
    {
        _servidor.Close();
        File.Delete(_destino);
    }
}
