/*
 * Wraps the account server's HTTP API for the app: login and TOTP steps, saved sessions, the
 * address book and groups, devices, shared secrets, remembered passwords and engine sessions.
 * Login-related calls go through Auth. Auth turns throttling, network and JSON failures into an
 * "error" RespuestaAuth instead of throwing. Most other calls go through Get or Enviar, which send
 * via ConSesion and throw ErrorApi on any non-success status. ConSesion takes the bearer token
 * from ObtenerAcceso and, on a 401, calls Renovar and resends once. If the owner leaves those
 * delegates unset, requests carry no token and a 401 is not retried.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// <summary>Cliente del servidor de cuentas.</summary>
public class ApiCuentas
{
    /// <summary>
    /// One client per instance, created with the server's base address and a 20-second timeout.
    /// Every relative path below resolves against it. When that timeout runs out, the call fails
    /// with TaskCanceledException, which is why the catch filters here include that type.
    /// </summary>
    private readonly HttpClient _http;

    public ApiCuentas(Configuracion config)
    {
        // new Uri throws if config.Servidor is not a well-formed absolute address, so a bad
        // setting fails at construction rather than on the first call.
        _http = new HttpClient { BaseAddress = new Uri(config.Servidor), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Devuelve el acceso actual, o null si no hay sesión.</summary>
    public Func<string?>? ObtenerAcceso { get; set; }

    /// <summary>Trata de renovar el acceso; true si lo logró.</summary>
    public Func<Task<bool>>? Renovar { get; set; }

    /// <summary>
    /// La versión que el servidor declara vigente. Null si el servidor no responde:
    /// sin versión que comparar, no hay nada que avisar.
    /// </summary>
    public async Task<VersionPublicadaDto?> VersionVigente()
    {
        // Any non-success status yields null, the same as a network failure. A body that is the
        // literal JSON null also yields null.
        try
        {
            var respuesta = await _http.GetAsync("/v1/version");
            return respuesta.IsSuccessStatusCode
                ? await respuesta.Content.ReadFromJsonAsync<VersionPublicadaDto>(Json)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True si el servidor responde bien a /salud en menos de diez segundos.
    /// </summary>
    public async Task<bool> ServidorSano()
    {
        try
        {
            // This per-call 10-second limit is shorter than the client's 20-second timeout, so it
            // is the one that applies. Its expiry throws TaskCanceledException, which the filter
            // below turns into false.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var respuesta = await _http.GetAsync("/salud", limite.Token);
            return respuesta.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Baja un archivo de /descargas a <paramref name="destino"/>, reanudando si quedó un parcial.
    /// </summary>
    public async Task Descargar(string archivo, string destino, CancellationToken ct = default)
    {
        // The name is escaped so it stays one path segment: "a b.zip" becomes
        // "/descargas/a%20b.zip". The leading slash replaces any path already in BaseAddress. No
        // bearer token is attached, because the request does not go through ConSesion.
        await DescargaReanudable.Descargar(new Uri(_http.BaseAddress!, "/descargas/" + Uri.EscapeDataString(archivo)), destino, ct, null, 6);
    }

    // --- Inicio de sesión: sin token, el cliente todavía no lo tiene ---

    public async Task<RespuestaAuth> Login(string correo, string contrasena, string dispositivo)
    {
        // The device's location is looked up first and sent inside the login body next to the
        // credentials.
        var ubicacion = await UbicacionDispositivo.Obtener();
        return await Auth("/v1/auth/login", new { correo, contrasena, dispositivo, cliente = "app", ubicacion });
    }
    /// <summary>
    /// Each TOTP step posts the challenge string it is given, through Auth and without a bearer
    /// token. Failures come back as an "error" answer, not as an exception.
    /// </summary>
    public Task<RespuestaAuth> Totp(string desafio, string codigo, bool recordar)
        => Auth("/v1/auth/totp", new { desafio, codigo, recordar, cliente = "app" });
    public Task<RespuestaAuth> ConfigurarTotp(string desafio) => Auth("/v1/auth/totp/configurar", new { desafio });
    public Task<RespuestaAuth> ConfirmarTotp(string desafio, string codigo, bool recordar)
        => Auth("/v1/auth/totp/confirmar", new { desafio, codigo, recordar, cliente = "app" });
    public Task<RespuestaAuth> RenovarSesion(string renovacion)
        => Auth("/v1/auth/renovar", new { renovacion });

    /// <summary>
    /// Logging out is best effort: network errors and timeouts are swallowed and the response
    /// status is never checked.
    /// </summary>
    public async Task CerrarSesion(string renovacion, bool olvidar = false)
    {
        try { await _http.PostAsJsonAsync("/v1/auth/cerrar", new { renovacion, olvidar }); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }
    /// <summary>
    /// Server answer to GuardarSesion: the saved session's id and when it expires.
    /// </summary>
    public record SesionGuardadaDto(Guid Id, DateTimeOffset Expira);

    /// <summary>Registra en el servidor una sesión guardada, atada a la clave pública dada.</summary>
    public Task<SesionGuardadaDto> GuardarSesion(byte[] publica, string? nombre)
        => Enviar<SesionGuardadaDto>(HttpMethod.Post, "/v1/auth/guardar", new { publica, nombre });

    public async Task<(RespuestaAuth? Respuesta, bool Agotada)> Reanudar(
        Guid id, long unix, byte[] firma)
    {
        // Posted straight through _http, so no bearer token is attached and a 401 does not trigger
        // a renewal.
        var respuesta = await _http.PostAsJsonAsync("/v1/auth/reanudar", new { id, unix, firma });
        // 410 means the saved session can no longer be resumed, and is reported apart from a
        // rejection. Any other status, success or not, is read as a RespuestaAuth; a body that is
        // not JSON becomes an "error" answer, as in Auth. Network errors are not caught here,
        // unlike in Auth.
        if (respuesta.StatusCode == HttpStatusCode.Gone) return (null, true);
        // A literal JSON null body yields (null, false), which callers cannot tell apart from
        // other failures by the flag alone.
        try { return (await respuesta.Content.ReadFromJsonAsync<RespuestaAuth>(Json), false); }
        catch (JsonException) { return (new RespuestaAuth("error", null, null, null, null, null, null, "Respuesta inválida del servidor."), false); }
    }

    /// <summary>
    /// Shared path for the login-related endpoints. Any status other than 429 is deserialized as a
    /// RespuestaAuth, so the server's rejection answers reach the caller as data.
    /// </summary>
    private async Task<RespuestaAuth> Auth(string ruta, object cuerpo)
    {
        try
        {
            var r = await _http.PostAsJsonAsync(ruta, cuerpo);
            // 429 is checked before the body is read, so throttling always gives the same fixed
            // message whatever the body holds.
            if (r.StatusCode == HttpStatusCode.TooManyRequests)
                return new RespuestaAuth("error", null, null, null, null, null, null, "Demasiados intentos. Espera un minuto.");
            return await r.Content.ReadFromJsonAsync<RespuestaAuth>(Json)
                ?? new RespuestaAuth("error", null, null, null, null, null, null, "Respuesta vacía del servidor.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and the 20-second client timeout both end here.
            return new RespuestaAuth("error", null, null, null, null, null, null, "No se pudo conectar con el servidor.");
        }
        catch (JsonException)
        {
            // An error page or an empty error body from a gateway is not a RespuestaAuth.
            return new RespuestaAuth("error", null, null, null, null, null, null, "Respuesta inválida del servidor.");
        }
    }

    /// <summary>
    /// The profile of the signed-in user, read through Get, so it carries the token and throws
    /// ErrorApi on failure.
    /// </summary>
    public Task<Yo> ObtenerYo() => Get<Yo>("/v1/yo");
    public Task<List<EntradaLibretaDto>> Libreta() => Get<List<EntradaLibretaDto>>("/v1/libreta");
    public Task<List<GrupoDto>> Grupos() => Get<List<GrupoDto>>("/v1/grupos");
    /// <summary>Recientes: las últimas conexiones a un equipo, o las de toda la cuenta.</summary>
    public Task<List<ConexionDto>> Conexiones(string? rustDeskId = null, int limite = 100)
        => Get<List<ConexionDto>>($"/v1/conexiones?limite={limite}"
            + (rustDeskId == null ? "" : "&equipo=" + Uri.EscapeDataString(rustDeskId)));
    /// <summary>
    /// Creates a group and returns it as the server's response body deserializes it.
    /// </summary>
    public Task<GrupoDto> CrearGrupo(string nombre) => Enviar<GrupoDto>(HttpMethod.Post, "/v1/grupos", new { nombre });

    /// <summary>
    /// Both alias and grupoId may be null; web defaults still write them as JSON nulls.
    /// </summary>
    public Task AgregarALibreta(string rustDeskId, string? alias, long? grupoId)
        => Enviar<object>(HttpMethod.Post, "/v1/libreta", new { rustDeskId, alias, grupoId });

    /// <summary>
    /// quitarGrupo is true exactly when grupoId is null, so a null explicitly means "remove from
    /// group". For example, CambiarGrupo(7, null) sends PATCH /v1/libreta/7 with
    /// {"grupoId":null,"quitarGrupo":true}.
    /// </summary>
    public Task CambiarGrupo(long entrada, long? grupoId)
        => Enviar<object>(HttpMethod.Patch, $"/v1/libreta/{entrada}", new { grupoId, quitarGrupo = grupoId is null });

    /// <summary>
    /// Sends both of the device's public keys, one for encryption and one for signing. The byte
    /// arrays are written as base64 strings by System.Text.Json.
    /// </summary>
    public Task<DispositivoRegistrado> RegistrarDispositivo(string nombre, byte[] publicaCifrado, byte[] publicaFirma)
        => Enviar<DispositivoRegistrado>(HttpMethod.Post, "/v1/dispositivos",
            new { nombre, publicaCifrado, publicaFirma });

    /// <summary>
    /// Lists the devices on the account, parsed with the same DispositivoRegistrado shape that
    /// RegistrarDispositivo returns.
    /// </summary>
    public Task<List<DispositivoRegistrado>> MisDispositivos() => Get<List<DispositivoRegistrado>>("/v1/dispositivos");

    /// <summary>
    /// One entry per device whose secret envelope is still required; Version is that secret's
    /// version.
    /// </summary>
    public record SobreRequeridoDto(string RustDeskId, int Version);

    /// <summary>
    /// Los sobres que el aprobador debe escribir para el dispositivo nuevo: equipo y
    /// versión del secreto de cada uno.
    /// </summary>
    public Task<List<SobreRequeridoDto>> SobresRequeridos(Guid nueva, Guid aprobador)
        => Get<List<SobreRequeridoDto>>($"/v1/dispositivos/{nueva}/sobres-requeridos?aprobador={aprobador}");
    /// <summary>
    /// Renaming and revoking both address the device by its Guid in the path. Revocation posts an
    /// empty JSON object.
    /// </summary>
    public Task RenombrarDispositivo(Guid id, string nombre)
        => Enviar<object>(HttpMethod.Patch, $"/v1/dispositivos/{id}", new { nombre });
    public Task RevocarDispositivo(Guid id)
        => Enviar<object>(HttpMethod.Post, $"/v1/dispositivos/{id}/revocar", new { });

    // --- Cuenta ---

    public Task<CuentaDto> Cuenta() => Get<CuentaDto>("/v1/cuenta");

    /// <summary>
    /// Changes only the account's name; the password has its own endpoint below.
    /// </summary>
    public Task CambiarNombre(string nombre)
        => Enviar<object>(HttpMethod.Patch, "/v1/cuenta", new { nombre });

    /// <summary>
    /// Sends the current password together with the new one.
    /// </summary>
    public Task CambiarContrasena(string actual, string nueva)
        => Enviar<object>(HttpMethod.Post, "/v1/cuenta/contrasena", new { actual, nueva });

    /// <summary>
    /// DELETE requests here still carry an empty JSON object body, because Enviar always builds
    /// content.
    /// </summary>
    public Task RevocarSesionGuardada(Guid id)
        => Enviar<object>(HttpMethod.Delete, $"/v1/cuenta/sesiones-guardadas/{id}", new { });

    /// <summary>
    /// Posts an empty JSON object; nothing from the response is read.
    /// </summary>
    public Task CerrarEnTodasPartes()
        => Enviar<object>(HttpMethod.Post, "/v1/cuenta/cerrar-todo", new { });

    // --- Gestión de accesos ---

    public Task Aprobar(Guid nuevo, Guid aprobador, long unix, byte[] firma,
        IEnumerable<(string RustDeskId, int Version, byte[] Sobre)> sobres)
        => Enviar<object>(HttpMethod.Post, $"/v1/dispositivos/{nuevo}/aprobar",
            new { aprobador, unix, firma, sobres = sobres.Select(s => new { rustDeskId = s.RustDeskId, version = s.Version, sobre = s.Sobre }) });

    /// <summary>
    /// Only 409 Conflict is swallowed. Any other failure still throws ErrorApi.
    /// </summary>
    public async Task Reclamar(string rustDeskId, string uuid)
    {
        try { await Enviar<object>(HttpMethod.Post, "/v1/equipos/reclamar", new { rustDeskId, uuid }); }
        catch (ErrorApi e) when (e.Estado == HttpStatusCode.Conflict) { /* alguien lo reclamó antes */ }
    }

    /// <summary>Qué secretos tiene este equipo, el tuyo y los compartidos.</summary>
    public Task<EstadoEquipoDto> EstadoEquipo(string rustDeskId)
        => Get<EstadoEquipoDto>($"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/estado");

    /// <summary>La autorización del motor: la sesión no arranca sin esta respuesta.</summary>
    public async Task<SesionMotorDto> SesionMotor(string rustDeskId)
    {
        // Like Login, the engine session request includes the device's location.
        var ubicacion = await UbicacionDispositivo.Obtener();
        return await Enviar<SesionMotorDto>(HttpMethod.Post, "/v1/motor/sesiones",
            new { rustDeskId, ubicacion });
    }

    /// <summary>
    /// La sesión del motor para un equipo que aún no está reclamado por nadie.
    /// </summary>
    public async Task<SesionMotorDto> SesionMotorSinCuenta(string rustDeskId)
    {
        // Same body as SesionMotor, sent to the endpoint for machines no account has claimed yet.
        var ubicacion = await UbicacionDispositivo.Obtener();
        return await Enviar<SesionMotorDto>(HttpMethod.Post, "/v1/motor/sesiones-sin-cuenta",
            new { rustDeskId, ubicacion });
    }

    /// <summary>
    /// Turns the engine on or off for the machine, with a PUT whose body is only the flag.
    /// </summary>
    public Task CambiarMotor(string rustDeskId, bool habilitado)
        => Enviar<object>(HttpMethod.Put, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/motor", new { habilitado });

    /// <summary>
    /// The machine ID is escaped before it goes into the path, as in every per-machine call below.
    /// </summary>
    public Task<List<AccesoDto>> Accesos(string rustDeskId)
        => Get<List<AccesoDto>>($"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/accesos");

    /// <summary>La persona con ese correo, con sus dispositivos y llave pública.</summary>
    public Task<PersonaDto> DispositivosDePersona(string correo)
        => Get<PersonaDto>($"/v1/personas/dispositivos?correo={Uri.EscapeDataString(correo)}");

    /// <summary>
    /// Each (Dispositivo, Sobre) pair becomes {"dispositivo", "sobre"}. The sequence is enumerated
    /// when the request is serialized, and again if ConSesion resends after a 401.
    /// </summary>
    public Task Compartir(string rustDeskId, long usuarioId, int permiso,
        Guid dispositivo, long unix, byte[] firma, IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres)
        => Enviar<object>(HttpMethod.Post, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/accesos",
            new { usuarioId, permiso, dispositivo, unix, firma,
                sobres = sobres.Select(s => new { dispositivo = s.Dispositivo, sobre = s.Sobre }) });

    /// <summary>
    /// Stores the caller's own encrypted password for the machine. Sending the device id, Unix time
    /// and signature in the body also lets the server check the signature.
    /// </summary>
    public Task GuardarContrasenaPropia(string rustDeskId, Guid dispositivo, byte[] cifrado, long unix, byte[] firma)
        => Enviar<object>(HttpMethod.Put, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/contrasena-propia",
            new { dispositivo, cifrado, unix, firma });

    /// <summary>
    /// Encrypted password plus the envelope that belongs to the calling device.
    /// </summary>
    public record RecordadaDto(byte[] Cifrado, byte[] Sobre);

    /// <summary>La contraseña recordada del equipo, cifrada; null si aún no hay recordada guardada.</summary>
    public async Task<RecordadaDto?> Recordada(string rustDeskId, Guid dispositivo)
    {
        // The device id travels in an X-Dispositivo header, not in the path, because GET requests
        // built here have no body.
        var r = await ConSesion(() => new HttpRequestMessage(HttpMethod.Get, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/recordada")
        {
            Headers = { { "X-Dispositivo", dispositivo.ToString() } }
        });
        // 404 is checked before AsegurarExito, so "nothing stored yet" comes back as null instead
        // of an ErrorApi.
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        await AsegurarExito(r);
        return await r.Content.ReadFromJsonAsync<RecordadaDto>(Json);
    }

    /// <summary>
    /// The new encrypted password goes out with one envelope per device, and the signature is sent
    /// in the same body.
    /// </summary>
    public Task GuardarRecordada(string rustDeskId, Guid dispositivo, byte[] cifrado,
        IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres, byte[] firma)
        => Enviar<object>(HttpMethod.Put, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/recordada",
            new { dispositivo, cifrado, sobres = sobres.Select(s => new { dispositivo = s.Dispositivo, sobre = s.Sobre }), firma });

    /// <summary>
    /// Clears the machine's remembered password. The device's identity travels only through the
    /// bearer token.
    /// </summary>
    public Task OlvidarRecordada(string rustDeskId)
        => Enviar<object>(HttpMethod.Delete, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/recordada", new { });

    /// <summary>
    /// A device of mine that still lacks a remembered password, with the public key used to encrypt
    /// one for it.
    /// </summary>
    public record FaltanteRecordadaDto(string RustDeskId, Guid Dispositivo, byte[] PublicaCifrado);

    /// <summary>Recordadas de mis propios equipos que aún no me llegan cifradas.</summary>
    public async Task<List<FaltanteRecordadaDto>> RecordadasFaltantes(Guid dispositivo)
    {
        // As in Recordada, the device id is carried by the X-Dispositivo header.
        var r = await ConSesion(() => new HttpRequestMessage(HttpMethod.Get, "/v1/recordadas/faltantes")
        {
            Headers = { { "X-Dispositivo", dispositivo.ToString() } }
        });
        await AsegurarExito(r);
        // A literal JSON null body becomes an empty list rather than null.
        return await r.Content.ReadFromJsonAsync<List<FaltanteRecordadaDto>>(Json) ?? new();
    }

    /// <summary>
    /// The device id and signature travel in the same body as the envelopes they cover; each
    /// delivery names its machine and target device.
    /// </summary>
    public Task EntregarRecordadas(Guid dispositivo,
        IEnumerable<(string RustDeskId, Guid Dispositivo, byte[] Sobre)> entregas, byte[] firma)
        => Enviar<object>(HttpMethod.Post, "/v1/recordadas/sobres",
            new { dispositivo, entregas = entregas.Select(e => new { rustDeskId = e.RustDeskId, dispositivo = e.Dispositivo, sobre = e.Sobre }), firma });

    /// <summary>
    /// Removes one user's access; the user id is put into the path after the escaped machine ID.
    /// </summary>
    public Task QuitarAcceso(string rustDeskId, long usuarioId)
        => Enviar<object>(HttpMethod.Delete, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/accesos/{usuarioId}", new { });

    /// <summary>
    /// Uses the same PATCH path as CambiarGrupo but sends alias and notas instead, so each call
    /// only carries its own fields.
    /// </summary>
    public Task EditarEntrada(long entrada, string alias, string? notas)
        => Enviar<object>(HttpMethod.Patch, $"/v1/libreta/{entrada}", new { alias, notas });

    /// <summary>
    /// Sends the agent's public key, the approving device's id, the Unix time and the signature in
    /// a single body.
    /// </summary>
    public Task AutorizarAgente(string rustDeskId, Guid dispositivo, byte[] publica, long unix, byte[] firma)
        => Enviar<object>(HttpMethod.Post, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/agente",
            new { dispositivo, publica, unix, firma });

    /// <summary>
    /// Deletes the address book entry by its numeric id.
    /// </summary>
    public Task QuitarDeLibreta(long entrada) => Enviar<object>(HttpMethod.Delete, $"/v1/libreta/{entrada}", new { });

    /// <summary>
    /// The recipients of the machine's secret, read through Get.
    /// </summary>
    public Task<List<DestinatarioDto>> Destinatarios(string rustDeskId)
        => Get<List<DestinatarioDto>>($"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/destinatarios");

    /// <summary>
    /// Stores a new version of the machine's secret: the encrypted secret, one envelope per
    /// recipient device, and a signature.
    /// </summary>
    public Task GuardarSecreto(string rustDeskId, Guid dispositivo, int version, int modo,
        byte[] cifrado, IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres, byte[] firma)
        => Enviar<object>(HttpMethod.Put, $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/secreto",
            new { dispositivo, version, modo, cifrado,
                  sobres = sobres.Select(s => new { dispositivo = s.Dispositivo, sobre = s.Sobre }), firma });

    /// <summary>
    /// Like Recordada, the device id goes in a header. A response with no secret turns into null.
    /// </summary>
    public async Task<SecretoDto?> Secreto(string rustDeskId, Guid dispositivo)
    {
        var r = await ConSesion(() => new HttpRequestMessage(HttpMethod.Get,
            $"/v1/equipos/{Uri.EscapeDataString(rustDeskId)}/secreto")
        {
            Headers = { { "X-Dispositivo", dispositivo.ToString() } }
        });
        // Both 404 and 403 return null, so the caller cannot tell "no secret" from "not allowed".
        if (r.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden) return null;
        await AsegurarExito(r);
        return await r.Content.ReadFromJsonAsync<SecretoDto>(Json);
    }

    // --- Core ---

    private async Task<T> Get<T>(string ruta)
    {
        // The null-forgiving operator does not stop a JSON null body from returning null at
        // runtime.
        var r = await ConSesion(() => new HttpRequestMessage(HttpMethod.Get, ruta));
        await AsegurarExito(r);
        return (await r.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// A lambda builds the request, so ConSesion can make a fresh HttpRequestMessage for the retry;
    /// a request message cannot be sent twice.
    /// </summary>
    private async Task<T> Enviar<T>(HttpMethod metodo, string ruta, object? cuerpo)
    {
        var r = await ConSesion(() => new HttpRequestMessage(metodo, ruta)
        {
            Content = JsonContent.Create(cuerpo, options: Json)
        });
        await AsegurarExito(r);
        // With T = object the body is never read and null is returned. A 204 also returns
        // default(T) for any T, for example null for GuardarSesion.
        if (r.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
            return default!;
        return (await r.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>Añade el token; si el servicio responde 401, renueva y repite una vez.</summary>
    private async Task<HttpResponseMessage> ConSesion(Func<HttpRequestMessage> crear)
    {
        // There is at most one retry, and only when Renovar exists and reports success. A second
        // 401 is returned as is, and AsegurarExito turns it into the "session expired" message.
        var r = await _http.SendAsync(ConToken(crear()));
        if (r.StatusCode == HttpStatusCode.Unauthorized && Renovar is not null && await Renovar())
            r = await _http.SendAsync(ConToken(crear()));
        return r;
    }

    private HttpRequestMessage ConToken(HttpRequestMessage m)
    {
        // The token is read on every call, so the retried request picks up whatever Renovar
        // stored.
        var acceso = ObtenerAcceso?.Invoke();
        if (acceso is not null) m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", acceso);
        return m;
    }

    private static async Task AsegurarExito(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode) return;
        // A 401 gets a session-expired default message, and every other failure gets a generic
        // one. A string "error" property in a JSON object body replaces either default.
        var mensaje = r.StatusCode == HttpStatusCode.Unauthorized
            ? "Tu sesión expiró. Vuelve a iniciar sesión."
            : "El servidor rechazó la operación.";
        try
        {
            // Parsed without the Web options, so the property must be named exactly "error". An
            // unparsable body keeps the default message.
            var cuerpo = await r.Content.ReadFromJsonAsync<JsonElement>();
            if (cuerpo.ValueKind == JsonValueKind.Object && cuerpo.TryGetProperty("error", out var e) && e.GetString() is { } m)
                mensaje = m;
        }
        catch (JsonException) { }
        throw new ErrorApi(r.StatusCode, mensaje);
    }

    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read. One static
    /// instance is shared by every call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
