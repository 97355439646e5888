/*
 * In-memory test doubles for the agent's store, the installed engine and the accounts server, plus
 * a helper that writes executable shell scripts. AlmacenEnMemoria round-trips state through JSON
 * on every save and read, so tests go through the same serialization as a file. MotorEnMemoria
 * records the passwords it is given and reports success every time. ServidorDePrueba sends every
 * HTTP request to a function supplied by the test, and Cliente builds a ClienteServidor on top of
 * it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using FenriRia.Agente;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenriRia.Tests.Agente;

/// <summary>El estado del agente en memoria: pasa por JSON al guardar, como el archivo real.</summary>
sealed class AlmacenEnMemoria() : AlmacenAgente(NullLogger<AlmacenAgente>.Instance)
{
    /// <summary>
    /// One P-256 private key per instance, kept as PKCS#8 bytes, so every call to LlaveFirma
    /// rebuilds the same key.
    /// </summary>
    readonly byte[] _llaveFirma = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKey();
    /// <summary>
    /// Initial state is nulls and version 0, the state of an agent with nothing stored yet.
    /// </summary>
    byte[] _guardado = JsonSerializer.SerializeToUtf8Bytes(new Estado(null, null, null, 0));

    /// <summary>
    /// Deserializing on each read hands out a new object, so a caller's changes reach the stored
    /// bytes only through Guardar.
    /// </summary>
    public override Estado Leer() => JsonSerializer.Deserialize<Estado>(_guardado)!;
    public override void Guardar(Estado e) => _guardado = JsonSerializer.SerializeToUtf8Bytes(e);

    public override (ECDsa Llave, bool EnTpm) LlaveFirma()
    {
        // A fresh ECDsa is made on each call from the same bytes; false reports that the key is
        // not held in a TPM.
        var llave = ECDsa.Create();
        llave.ImportPkcs8PrivateKey(_llaveFirma, out _);
        return (llave, false);
    }
}

/// <summary>El motor instalado, en memoria: acepta todo y anota lo que se le aplica.</summary>
sealed class MotorEnMemoria() : MotorRustDesk(new OpcionesAgente(), NullLogger<MotorRustDesk>.Instance)
{
    /// <summary>
    /// Public and mutable so a test can set it to null and simulate an engine that gives no id.
    /// </summary>
    public string? Id = "123456789";
    public readonly List<string> Aplicadas = [];
    public IReadOnlyList<string>? Adicionales;

    public override string? Ruta => "motor";
    public override Task<string?> ObtenerId(CancellationToken ct) => Task.FromResult(Id);
    public override Task AsegurarServicio(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Aplicar and AplicarContrasenas keep separate records: Aplicadas accumulates main passwords
    /// in call order, while Adicionales is replaced by the latest list.
    /// </summary>
    public override Task<bool> Aplicar(string contrasena, CancellationToken ct)
    {
        Aplicadas.Add(contrasena);
        return Task.FromResult(true);
    }

    public override Task<bool> AplicarContrasenas(IReadOnlyList<string> contrasenas, CancellationToken ct)
    {
        Adicionales = contrasenas;
        return Task.FromResult(true);
    }
}

/// <summary>El servidor de cuentas: contesta cada petición con lo que diga la prueba.</summary>
sealed class ServidorDePrueba(Func<HttpRequestMessage, string, (HttpStatusCode, object?)> responder) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
    {
        // The body is read before responder is called, so the test function gets it as a string; a
        // request with no content gives an empty string.
        var cuerpo = pedido.Content is null ? "" : await pedido.Content.ReadAsStringAsync(ct);
        var (codigo, json) = responder(pedido, cuerpo);
        // A null object gives a response with no content; anything else is serialized as JSON.
        return new HttpResponseMessage(codigo) { Content = json is null ? null : new StringContent(JsonSerializer.Serialize(json)) };
    }

    /// <summary>
    /// The base address is only a placeholder host, since the handler answers every request itself;
    /// reloj falls back to the system clock.
    /// </summary>
    public static ClienteServidor Cliente(Func<HttpRequestMessage, string, (HttpStatusCode, object?)> responder, TimeProvider? reloj = null) =>
        new(new OpcionesAgente(), reloj ?? TimeProvider.System,
            new HttpClient(new ServidorDePrueba(responder)) { BaseAddress = new Uri("https://cuentas.prueba") });
}

/// <summary>Un guion de shell que hace de ejecutable: lo escribe y lo deja ejecutable.</summary>
static class Guion
{
    public static void Escribir(string ruta, string cuerpo)
    {
        // Writes a /bin/sh shebang, then sets owner read, write and execute; SetUnixFileMode is
        // not supported on Windows, so tests using this need a Unix host.
        File.WriteAllText(ruta, "#!/bin/sh\n" + cuerpo + "\n");
        File.SetUnixFileMode(ruta, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
