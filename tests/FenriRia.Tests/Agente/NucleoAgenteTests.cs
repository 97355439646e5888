/*
 * Tests NucleoAgente, the agent core that answers local requests (state, adding and removing
 * passwords, rotation, exchange, enrollment) and runs the daily password change. Each request
 * builds a new core over the same in-memory store and engine and over a fake accounts server whose
 * answers come from Responder. Fields such as _versionServidor and _aceptaSecreto change the
 * server's behaviour between calls, and _subido captures the last secret upload. The owner's
 * computer is an ECDH key whose public part the server lists as an approved device.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using FenriRia.Agente;
using FenriRia.Cripto;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenriRia.Tests.Agente;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so these never overlap with
/// MotorBravatorTests.
/// </summary>
[Collection(nameof(MotorBravator))]
public class NucleoAgenteTests
{
    readonly AlmacenEnMemoria _almacen = new();
    readonly MotorEnMemoria _motor = new();
    /// <summary>
    /// Stands in for the owner's device: enrollment seals the device key to this public key, and
    /// the test opens it with the private part.
    /// </summary>
    readonly ECDiffieHellman _computadoraDueno = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    readonly Guid _dueno = Guid.NewGuid();
    /// <summary>
    /// Version the server reports for the agent; a test raises it from 2 to 3 to simulate the
    /// server holding the pending version.
    /// </summary>
    int _versionServidor = 2;
    /// <summary>
    /// While false, secret uploads get 400, so an owned rotation must not adopt the new password.
    /// </summary>
    bool _aceptaSecreto;
    (int Version, byte[] Cifrado)? _subido;

    /// <summary>
    /// A new core per call, so state passes between requests only through the store, the engine and
    /// this class's fields.
    /// </summary>
    NucleoAgente Nucleo() => new(_almacen, _motor, ServidorDePrueba.Cliente(Responder), new InterruptorMotor(), NullLogger<NucleoAgente>.Instance);

    (HttpStatusCode, object?) Responder(HttpRequestMessage pedido, string cuerpo) => pedido.RequestUri!.AbsolutePath switch
    {
        "/v1/equipos/123456789/estado" => (HttpStatusCode.OK, new { esDueno = true, version = 2 }),
        "/v1/dispositivos" => (HttpStatusCode.OK, new[] { new { id = _dueno, estado = "Aprobado", publicaCifrado = _computadoraDueno.ExportSubjectPublicKeyInfo() } }),
        "/v1/agente/estado" => (HttpStatusCode.OK, new { version = _versionServidor, modo = 0, rotacionPendiente = false }),
        "/v1/agente/secreto" => Subir(JsonDocument.Parse(cuerpo).RootElement),
        _ => (HttpStatusCode.NotFound, null),
    };

    (HttpStatusCode, object?) Subir(JsonElement json)
    {
        // Version and ciphertext are recorded before deciding, so a rejected upload is still
        // visible to the test.
        _subido = (json.GetProperty("version").GetInt32(), json.GetProperty("cifrado").GetBytesFromBase64());
        return _aceptaSecreto ? (HttpStatusCode.NoContent, null) : (HttpStatusCode.BadRequest, new { error = "Rechazada" });
    }

    /// <summary>
    /// admin defaults to true; passing false simulates a caller without administrator rights.
    /// </summary>
    Task<CanalAgente.Respuesta> Pedir(string op, string? nombre = null, string? propia = null, bool admin = true) =>
        Nucleo().Atender(new CanalAgente.Peticion(op, Nombre: nombre, Propia: propia), CancellationToken.None, admin);

    void Guardar(AlmacenAgente.Estado e) => _almacen.Guardar(e);

    [Fact]
    public async Task EstadoDaElIdYLasContrasenasDelEquipo()
    {
        // No device key is stored (third argument null), so the state is expected to report the
        // device as not enrolled.
        Guardar(new("123456789", "Ayuda-1", null, 0, Contrasenas: [new("Oficina", "Oficina-1", DateTimeOffset.UtcNow)]));

        var r = await Pedir("estado");

        Assert.True(r.Ok);
        Assert.Equal("123456789", r.RustDeskId);
        Assert.False(r.Inscrito);
        Assert.True(r.TienePropia);
        Assert.Equal("Oficina", Assert.Single(r.Contrasenas!).Nombre);
    }

    [Fact]
    public async Task AgregarContrasenaLaAplicaAlMotorYLaGuarda()
    {
        Guardar(new("123456789", "Ayuda-1", null, 0));

        // The name has spaces around it; it is expected to be stored trimmed as "Oficina".
        var r = await Pedir("agregar-contrasena", " Oficina ", "Oficina-1");

        Assert.True(r.Ok, r.Error);
        // Adicionales gets the full list of extra passwords, here only the new one.
        Assert.Equal(["Oficina-1"], _motor.Adicionales);
        Assert.Equal("Oficina", Assert.Single(_almacen.Leer().ListaContrasenas).Nombre);
    }

    [Fact]
    public async Task AgregarContrasenaSeRechazaSinAdministradorONombreOContrasenaMalosRepetidaOCuarta()
    {
        // Two entries already stored: the third one fits, and the fourth must hit the maximum of
        // three.
        Guardar(new("123456789", "Ayuda-1", null, 0, Contrasenas:
            [new("Uno", "Uno-1234", DateTimeOffset.UtcNow), new("Dos", "Dos-1234", DateTimeOffset.UtcNow)]));

        Assert.Contains("administrador", (await Pedir("agregar-contrasena", "Tres", "Tres-1234", admin: false)).Error);
        Assert.Contains("nombre", (await Pedir("agregar-contrasena", " ", "Tres-1234")).Error);
        Assert.Contains("corta", (await Pedir("agregar-contrasena", "Tres", "T-1")).Error);
        // "UNO" collides with "Uno", so duplicate names are compared without regard to case.
        Assert.Contains("Ya hay", (await Pedir("agregar-contrasena", "UNO", "Tres-1234")).Error);
        // None of the rejected requests reached the engine.
        Assert.Null(_motor.Adicionales);

        Assert.True((await Pedir("agregar-contrasena", "Tres", "Tres-1234")).Ok);
        var cuarta = await Pedir("agregar-contrasena", "Cuatro", "Cuatro-1234");
        Assert.False(cuarta.Ok);
        Assert.Contains("máximo", cuarta.Error);
        Assert.Equal(3, _almacen.Leer().ListaContrasenas.Count);
    }

    [Fact]
    public async Task QuitarUnaContrasenaQueNoEstaSeRechaza()
    {
        Guardar(new("123456789", "Ayuda-1", null, 0, Contrasenas: [new("Uno", "Uno-1234", DateTimeOffset.UtcNow)]));

        var r = await Pedir("quitar-contrasena", "Dos");

        Assert.False(r.Ok);
        Assert.Single(_almacen.Leer().ListaContrasenas);
        // "uno" removes "Uno": removal matches names without regard to case.
        Assert.True((await Pedir("quitar-contrasena", "uno")).Ok);
        Assert.Empty(_almacen.Leer().ListaContrasenas);
    }

    [Fact]
    public async Task RotarGeneraOtraSoloEnUnEquipoSinDueno()
    {
        // With Llave null the device has no owner, so rotation is local: the new password is saved
        // and applied to the engine.
        Guardar(new("123456789", "Ayuda-1", null, 0));

        var r = await Pedir("rotar-contrasena");

        Assert.True(r.Ok);
        Assert.NotEqual("Ayuda-1", r.Contrasena);
        Assert.Equal(r.Contrasena, _almacen.Leer().Contrasena);
        Assert.Equal(r.Contrasena, _motor.Aplicadas[^1]);

        // Storing a device key makes the device owned; a manual rotation is then refused and the
        // stored password stays as it was.
        Guardar(_almacen.Leer() with { Llave = Boveda.NuevaLlaveEquipo() });
        var conDueno = await Pedir("rotar-contrasena");
        Assert.False(conDueno.Ok);
        Assert.Equal(r.Contrasena, _almacen.Leer().Contrasena);
    }

    [Fact]
    public async Task ElCambioDiarioSinDuenoReemplazaSoloUnaContrasenaDeMasDeUnDia()
    {
        // Rotated 23 hours ago is under a day, so RotarSiToca changes nothing; at 25 hours the
        // password is replaced and applied once.
        Guardar(new("123456789", "Ayuda-1", null, 0, Rotada: DateTimeOffset.UtcNow.AddHours(-23)));
        await Nucleo().RotarSiToca(CancellationToken.None);
        Assert.Equal("Ayuda-1", _almacen.Leer().Contrasena);
        Assert.Empty(_motor.Aplicadas);

        Guardar(_almacen.Leer() with { Rotada = DateTimeOffset.UtcNow.AddHours(-25) });
        await Nucleo().RotarSiToca(CancellationToken.None);
        var nueva = _almacen.Leer().Contrasena;
        Assert.NotEqual("Ayuda-1", nueva);
        Assert.Equal([nueva!], _motor.Aplicadas);
    }

    [Fact]
    public async Task ElCambioDiarioConDuenoSubeLaSiguienteVersionYSoloLaAdoptaSiElServidorLaAcepta()
    {
        var llave = Boveda.NuevaLlaveEquipo();
        // Owned state at version 2, rotated 25 hours ago: the change must upload version 3
        // encrypted with the device key.
        Guardar(new("123456789", "Ayuda-1", llave, 2, Rotada: DateTimeOffset.UtcNow.AddHours(-25)));

        // The server rejects the upload: version 3 is recorded as uploaded, yet the store keeps
        // Ayuda-1 at version 2 and the engine gets nothing.
        await Nucleo().RotarSiToca(CancellationToken.None);
        Assert.Equal(3, _subido?.Version);
        Assert.Equal(("Ayuda-1", 2), (_almacen.Leer().Contrasena, _almacen.Leer().Version));
        Assert.Empty(_motor.Aplicadas);

        _aceptaSecreto = true;
        Guardar(_almacen.Leer() with { Rotada = DateTimeOffset.UtcNow.AddHours(-25) });
        // Second try with the server accepting, so the new password is adopted.
        await Nucleo().RotarSiToca(CancellationToken.None);
        var e = _almacen.Leer();
        Assert.Equal(3, e.Version);
        // The adopted password must be what the uploaded ciphertext decrypts to with the device
        // key, the id and version 3.
        Assert.Equal(Boveda.DescifrarSecreto(_subido!.Value.Cifrado, llave, "123456789", 3), e.Contrasena);
        Assert.Equal([e.Contrasena!], _motor.Aplicadas);
    }

    [Fact]
    public async Task ElIntercambioDaUnaContrasenaNuevaSoloConId()
    {
        Guardar(new("123456789", "Ayuda-1", null, 0));
        var primera = await Pedir("intercambio");
        var segunda = await Pedir("intercambio");
        // Four groups of four characters drawn from letters and digits 2 to 9, joined by hyphens,
        // for example "abCD-2345-WxYz-9876".
        Assert.Matches("^[A-Za-z2-9]{4}(-[A-Za-z2-9]{4}){3}$", primera.Contrasena);
        Assert.NotEqual(primera.Contrasena, segunda.Contrasena);

        // With no id from the engine and none stored, the exchange fails.
        _motor.Id = null;
        Guardar(new(null, null, null, 0));
        Assert.False((await Pedir("intercambio")).Ok);
    }

    [Fact]
    public async Task InscribirYConfirmarAdoptaLaContrasenaSoloCuandoElServidorTieneLaVersionPendiente()
    {
        Guardar(new("123456789", "Ayuda-1", null, 0));

        // Enrollment gets the string "token" and the owner's device id, which the fake server
        // lists as approved.
        var inscripcion = await Nucleo().Atender(new CanalAgente.Peticion("inscribir", "token", _dueno), CancellationToken.None);

        Assert.True(inscripcion.Ok, inscripcion.Error);
        // The server reports version 2, so enrollment proposes version 3.
        Assert.Equal(3, inscripcion.Version);
        // The envelope opens with the owner's private ECDH key to give the device key, which
        // decrypts Cifrado at version 3 into the pending password.
        var llave = Boveda.Abrir(inscripcion.Sobre!, _computadoraDueno);
        var pendiente = Boveda.DescifrarSecreto(inscripcion.Cifrado!, llave, "123456789", 3);

        // The server still reports version 2, so confirmation fails and nothing is adopted: no
        // key, old password.
        var antes = await Pedir("confirmar");
        Assert.False(antes.Ok);
        Assert.Null(_almacen.Leer().Llave);
        Assert.Equal("Ayuda-1", _almacen.Leer().Contrasena);

        // Now the server reports the pending version, so confirmation can go ahead.
        _versionServidor = 3;
        var confirmada = await Pedir("confirmar");
        Assert.True(confirmada.Ok, confirmada.Error);
        Assert.True(confirmada.Inscrito);
        var e = _almacen.Leer();
        Assert.Equal(llave, e.Llave);
        Assert.Equal(pendiente, e.Contrasena);
        Assert.Equal(3, e.Version);
        Assert.Null(e.Pendiente);
        Assert.Equal(pendiente, _motor.Aplicadas[^1]);
        // A second confirmation fails because nothing is pending any more.
        Assert.False((await Pedir("confirmar")).Ok);
    }

    [Fact]
    public async Task UnaOperacionDesconocidaSeRechaza()
    {
        var r = await Pedir("borrar-todo");
        Assert.False(r.Ok);
        Assert.Equal("Operación desconocida.", r.Error);
    }

    [Fact]
    public async Task LasMarcasDelClienteNoSeRepitenNiRetroceden()
    {
        var marcas = new List<long>();
        var reloj = new RelojQueRetrocede();
        var cliente = ServidorDePrueba.Cliente((_, cuerpo) =>
        {
            // The clock goes back one second per call (1000, 999, 998), yet the "unix" stamps sent
            // must be 1000, 1001, 1002: each one is one past the last when the clock does not move
            // forward.
            marcas.Add(JsonDocument.Parse(cuerpo).RootElement.GetProperty("unix").GetInt64());
            // The 403 reply does not stop the loop; only the stamp each request carried matters.
            return (HttpStatusCode.Forbidden, null);
        }, reloj);
        using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        for (int i = 0; i < 3; i++) await cliente.Estado("123456789", llave, CancellationToken.None);

        Assert.Equal([1000, 1001, 1002], marcas);
    }

    sealed class RelojQueRetrocede : TimeProvider
    {
        long _segundos = 1000;
        /// <summary>
        /// Post-decrement gives 1000 on the first call, then 999, and so on.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => DateTimeOffset.FromUnixTimeSeconds(_segundos--);
    }
}
