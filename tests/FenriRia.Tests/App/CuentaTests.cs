using System.Net;
using System.Net.Sockets;
using System.Text;
using FenriRia.App.Servicios;
using FenriRia.App.ViewModels;

namespace FenriRia.Tests.App;

/// <summary>La app contra un servidor de cuentas local que contesta lo que diga la prueba.</summary>
public sealed class CuentaTests : IDisposable
{
    readonly HttpListener _servidor = new();
    readonly ApiCuentas _api;
    // Cómo contesta cada petición: método y ruta dan el código y el cuerpo.
    Func<string, string, (HttpStatusCode, string)> _responder = (_, _) => (HttpStatusCode.NotFound, "");

    public CuentaTests()
    {
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _servidor.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        _servidor.Start();
        _ = Task.Run(Servir);
        _api = new ApiCuentas(new Configuracion { Servidor = $"http://127.0.0.1:{puerto}" });
    }

    async Task Servir()
    {
        while (_servidor.IsListening)
        {
            HttpListenerContext c;
            try { c = await _servidor.GetContextAsync(); } catch (Exception) { return; }
            var (codigo, cuerpo) = _responder(c.Request.HttpMethod, c.Request.Url!.AbsolutePath);
            c.Response.StatusCode = (int)codigo;
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(cuerpo));
            c.Response.Close();
        }
    }

    public void Dispose() => _servidor.Close();

    [Fact]
    public async Task UnErrorDelServidorSinJsonEsUnaRespuestaDeError()
    {
        _responder = (_, _) => (HttpStatusCode.BadGateway, "<html>Bad Gateway</html>");

        Assert.Equal("error", (await _api.Totp("reto", "123456", false)).Paso);
        var (reanudada, agotada) = await _api.Reanudar(Guid.NewGuid(), 0, [1]);
        Assert.Equal("error", reanudada!.Paso);
        Assert.False(agotada);
    }

    [Fact]
    public async Task ElErrorAlRenombrarORevocarUnaComputadoraQuedaALaVista()
    {
        // Solo el cambio falla con su motivo; la lista, si se recargara, fallaría con otro.
        _responder = (metodo, _) => metodo == "GET"
            ? (HttpStatusCode.NotFound, "")
            : (HttpStatusCode.Conflict, """{"error":"No se pudo."}""");
        var vm = new MiCuentaViewModel(_api, null!) { PedirTexto = (_, _) => "Oficina" };
        var computadora = new ComputadoraVista(new DispositivoRegistrado(Guid.NewGuid(), "huella", "Aprobado", "Casa"), false);

        await vm.RenombrarComputadoraCommand.ExecuteAsync(computadora);
        Assert.Equal("No se pudo.", vm.Error);

        await vm.RevocarComputadoraCommand.ExecuteAsync(computadora);
        Assert.Equal("No se pudo.", vm.Error);
    }
}
