using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using FenriRia.Cripto;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FenriRia.Agente;

/// <summary>
/// Lo que el agente hace con el motor y con el servidor: publica el ID del equipo, mantiene la
/// contraseña de acceso, la renueva cada <see cref="CambioDiario"/> cuando no hay nadie conectado,
/// guarda en la bóveda del dueño la contraseña cifrada y atiende las órdenes que llegan por el canal.
/// </summary>
public class NucleoAgente
{
    public static readonly TimeSpan CambioDiario = TimeSpan.FromHours(24);

    private readonly AlmacenAgente _almacen;
    private readonly MotorRustDesk _motor;
    private readonly ClienteServidor _servidor;
    private readonly InterruptorMotor _interruptor;
    private readonly ILogger<NucleoAgente> _log;

    private readonly SemaphoreSlim _candado = new(1, 1);
    private enum Resultado { Hecho, NoAplica, ReintentarLuego }
    // Las contraseñas del equipo ya están repuestas en el motor.
    private bool _propiaEnMotor;
    // El servidor ya conoce este equipo.
    private bool _registrado;
    // El informe del equipo se manda como mucho cada 6 horas.
    private DateTimeOffset _ultimoInforme = DateTimeOffset.MinValue;

    public NucleoAgente(
        AlmacenAgente almacen, MotorRustDesk motor, ClienteServidor servidor,
        InterruptorMotor interruptor, ILogger<NucleoAgente> log)
    {
        _almacen = almacen; _motor = motor; _servidor = servidor; _interruptor = interruptor; _log = log;
    }

    /// <summary>La sesión de la consola física del equipo.</summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>Datos de una sesión de Windows (aquí, el usuario conectado).</summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint servidor, uint sesion, int clase, out nint datos, out uint bytes);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint p);

    private static string UuidMaquina() => EquipoLocal.Uuid();

    private async Task AutoRegistrar(string rid, CancellationToken ct)
    {
        if (_registrado || UuidMaquina() is not { } uid) return;

        var (llave, _) = _almacen.LlaveFirma();
        try
        {
            var codigo = await _servidor.Registrar(rid, uid, llave, ct);
            if (codigo == HttpStatusCode.NoContent)
            {
                _registrado = true;
                _log.LogInformation("Equipo registrado en el servidor: Motor Bravator activado (modo desatendido).");
            }
            else if (codigo == HttpStatusCode.Conflict)
            {
                // El servidor ya tiene este ID: no hay nada más que hacer desde aquí.
                _registrado = true;
            }
            else
            {
                _log.LogWarning("No se pudo auto-registrar el equipo ({Codigo}); se reintenta.", (int)codigo);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Sin red o servidor caído: se reintenta más tarde.
        }
        finally { llave.Dispose(); }
    }

    /// <summary>Al arrancar el agente (o el equipo): deja el ID publicado y la contraseña lista.</summary>
    public async Task Arrancar(CancellationToken ct)
    {
        if (_motor.Ruta is not null) await _motor.AsegurarServicio(ct);

        // El ID puede tardar en existir o depender del servidor: se espera aquí mismo.
        if (await ObtenerIdEquipo(ct) is not { } rid) return;

        await _candado.WaitAsync(ct);
        try
        {
            var e = _almacen.Leer();
            if (e.RustDeskId is not null && e.RustDeskId != rid && e.Llave is not null)
            {
                // El equipo estaba inscrito con otro ID: la bóveda vieja no corresponde.
                _log.LogWarning("El ID de RustDesk cambió ({Antes} → {Ahora}): hay que volver a inscribir el equipo desde la app.", e.RustDeskId, rid);
                e = e with { Llave = null, Version = 0, Pendiente = null, PropiaServidor = null };
            }

            if (e.Contrasena is null)
            {
                e = e with { Contrasena = MotorRustDesk.GenerarContrasena() };
                _log.LogInformation("Primera contraseña generada (equipo sin inscribir).");
            }
            _almacen.Guardar(e with { RustDeskId = rid });

            if (!await AplicarEnRustDesk(e.Contrasena, ct))
                _log.LogError("No se pudo aplicar la contraseña a RustDesk.");
        }
        finally { _candado.Release(); }

        // Registro, informe y rotación del arranque; si el servidor no responde, se reintenta
        // con una espera que crece hasta 5 minutos.
        var espera = TimeSpan.FromSeconds(15);
        while (!ct.IsCancellationRequested)
        {
            await AutoRegistrar(rid, ct);
            await InformarEquipo(rid, ct);
            var r = await RotarAlArrancar(ct);
            if (r != Resultado.ReintentarLuego) return;
            await Task.Delay(espera, ct);
            espera = TimeSpan.FromSeconds(Math.Min(espera.TotalSeconds * 2, 300));
        }
    }

    /// <summary>Si han pasado 24 horas desde la última contraseña y no hay nadie conectado, se genera otra.</summary>
    public async Task RotarSiToca(CancellationToken ct)
    {
        var e = _almacen.Leer();
        if (e.RustDeskId is null || string.IsNullOrEmpty(e.Contrasena)) return;

        var ahora = DateTimeOffset.UtcNow;
        if (e.Rotada is null)
        {
            // Sin hora anotada: la cuenta empieza a correr desde ahora.
            await _candado.WaitAsync(ct);
            try { _almacen.Guardar(_almacen.Leer() with { Rotada = ahora }); } finally { _candado.Release(); }
            return;
        }
        if (ahora - e.Rotada < CambioDiario || MotorBravator.HaySesiones) return;

        if (e.Llave is null)
        {
            await _candado.WaitAsync(ct);
            try { await RotarLocal(_almacen.Leer(), "cambio diario", ct); } finally { _candado.Release(); }
            return;
        }

        // El equipo tiene dueño: el cambio diario va por el mismo camino que el del arranque.
        var r = await RotarAlArrancar(ct);
        if (r == Resultado.Hecho) return;

        // Se anota la hora aunque no se haya rotado: si falta el servidor se reintenta en una hora,
        // y si no aplica, mañana.
        await _candado.WaitAsync(ct);
        try { _almacen.Guardar(_almacen.Leer() with { Rotada = r == Resultado.ReintentarLuego ? ahora - CambioDiario + TimeSpan.FromHours(1) : ahora }); }
        finally { _candado.Release(); }
    }

    private async Task<CanalAgente.Respuesta> RotarLocal(AlmacenAgente.Estado e, string motivo, CancellationToken ct)
    {
        if (e.RustDeskId is null)
            return new CanalAgente.Respuesta(false, "Este equipo todavía no tiene ID.");
        if (e.Llave is not null)
            return new CanalAgente.Respuesta(false, "Este equipo tiene dueño: inicia sesión para generar otra contraseña (queda guardada en su bóveda).");

        var nueva = MotorRustDesk.GenerarContrasena();
        _almacen.Guardar(e with { Contrasena = nueva, Rotada = DateTimeOffset.UtcNow });
        if (!await AplicarEnRustDesk(nueva, ct))
            _log.LogWarning("No se pudo aplicar la contraseña nueva a Bravator Remoto.");
        _log.LogInformation("Contraseña de ayuda renovada ({Motivo}).", motivo);
        return new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, Contrasena: nueva);
    }

    /// <summary>
    /// En un equipo con dueño, genera una contraseña nueva, la sube cifrada con la llave del equipo
    /// a la bóveda del servidor y, si el servidor la acepta, la aplica al motor.
    /// </summary>
    private async Task<Resultado> RotarAlArrancar(CancellationToken ct)
    {
        await _candado.WaitAsync(ct);
        try
        {
            var e = _almacen.Leer();
            if (e.RustDeskId is null) return Resultado.NoAplica;

            var (llave, _) = _almacen.LlaveFirma();
            using (llave)
            {
                // 1. El estado de la bóveda en el servidor.
                ClienteServidor.EstadoBoveda b;
                HttpStatusCode codigo;
                try { (b, codigo) = await _servidor.Estado(e.RustDeskId, llave, ct); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                { return Resultado.ReintentarLuego; } // Sin red: se reintenta

                if (b is not null) _interruptor.Servidor = b.Motor;

                if (b is null)
                {
                    // 403: la firma no se acepta; solo vale la pena reintentar si el equipo aún no está registrado.
                    return codigo == HttpStatusCode.Forbidden
                        ? _registrado ? Resultado.NoAplica : Resultado.ReintentarLuego
                        : Resultado.ReintentarLuego;
                }

                if (e.Llave is null) return Resultado.NoAplica;
                if (b.RotacionPendiente || b.Modo != 0)
                {
                    _log.LogInformation("Sin rotación: {Motivo}.", b.RotacionPendiente ? "rotación de llave pendiente (la hace el dueño desde la app)" : "contraseña personalizada");
                    return Resultado.NoAplica;
                }

                // 2. La contraseña nueva, cifrada para la bóveda.
                var nueva = MotorRustDesk.GenerarContrasena();
                int version = b.Version + 1;

                var secreto = Boveda.CifrarSecreto(nueva, e.Llave, e.RustDeskId, version);

                // 3. Subirla. Si falla, el equipo se queda con la contraseña que tenía.
                HttpStatusCode cod; string error;
                try { (cod, error) = await _servidor.GuardarSecreto(e.RustDeskId, version, secreto, llave, ct); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                { return Resultado.ReintentarLuego; }

                if (cod != HttpStatusCode.NoContent)
                {
                    _log.LogWarning("El servidor no aceptó la contraseña nueva ({Codigo}: {Error}).", (int)cod, error);
                    // 409 por versión: se reintenta más tarde.
                    return cod == HttpStatusCode.Conflict && error?.StartsWith("Versión") == true
                        ? Resultado.ReintentarLuego
                        : Resultado.NoAplica;
                }

                // 4. Guardarla y aplicarla al motor (hasta tres intentos).
                _almacen.Guardar(e with { Contrasena = nueva, Version = version, Rotada = DateTimeOffset.UtcNow });
                for (int i = 0; i < 3 && !await AplicarEnRustDesk(nueva, ct); i++)
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);

                _log.LogInformation("Contraseña del arranque renovada (versión {Version}).", version);
                return Resultado.Hecho;
            }
        }
        finally { _candado.Release(); }
    }

    /// <summary>Latido: repone las contraseñas del equipo y entrega la llave del equipo a las computadoras aprobadas.</summary>
    public async Task Sincronizar(CancellationToken ct)
    {
        await _candado.WaitAsync(ct);
        try
        {
            var e = _almacen.Leer();
            await ReponerContrasenas(e, ct);
            if (e.RustDeskId is null) return; // Sin ID todavía: se reintenta solo.

            // Si el registro no salió al arrancar, se reintenta en cada latido hasta que salga.
            if (!_registrado && e.Llave is null) await AutoRegistrar(e.RustDeskId, ct);

            await InformarEquipo(e.RustDeskId, ct);

            var (llave, _) = _almacen.LlaveFirma();
            using (llave)
            {
                ClienteServidor.EstadoBoveda b;
                try
                {
                    (b, _) = await _servidor.Estado(e.RustDeskId, llave, ct);
                }
                catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                { return; }

                if (b is not null) _interruptor.Servidor = b.Motor;

                // Sin llave propia (equipo sin dueño) no hay sobres que entregar.
                if (e.Llave is null || b is null || b.Version != e.Version || b.RotacionPendiente) return;
                var faltan = b.Faltantes;
                if (faltan is null || faltan.Count == 0) return;

                var sobres = new List<(Guid, byte[])>();
                foreach (var f in faltan)
                {
                    if (f.PublicaCifrado is not null && Boveda.EsPublicaP256(f.PublicaCifrado, false))
                        sobres.Add((f.Dispositivo, Boveda.Envolver(e.Llave, f.PublicaCifrado)));
                }
                if (sobres.Count == 0) return;

                try
                {
                    var (codigo, error) = await _servidor.GuardarSobres(e.RustDeskId, e.Version, sobres, llave, ct);
                    if (codigo == HttpStatusCode.NoContent)
                        _log.LogInformation("Llave del equipo entregada a {N} computadora(s) aprobada(s) desde el panel.", sobres.Count);
                    else
                        _log.LogWarning("El servidor no aceptó los sobres ({Codigo}: {Error}).", (int)codigo, error);
                }
                catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                { /* Se reintentará */ }
            }
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Repone las contraseñas adicionales del equipo en el motor, una sola vez mientras el motor
    /// las acepte.
    /// </summary>
    private async Task ReponerContrasenas(AlmacenAgente.Estado e, CancellationToken ct)
    {
        if (_propiaEnMotor || _motor.Ruta is null) return;
        var lista = e.ListaContrasenas;
        var aceptadas = await _motor.AplicarContrasenas(lista.Select(c => c.Valor).ToList(), ct);

        if (aceptadas)
        {
            _propiaEnMotor = true;
            if (e.Contrasenas is null)
                _almacen.Guardar(_almacen.Leer() with { Contrasenas = lista, Propia = null });
            if (lista.Count > 0)
                _log.LogInformation("{N} contraseña(s) del equipo repuesta(s) en el motor.", lista.Count);
        }
    }

    private static List<CanalAgente.ContrasenaInfo> Info(AlmacenAgente.Estado e)
        => e.ListaContrasenas.Select(c => new CanalAgente.ContrasenaInfo(c.Nombre, c.Creada)).ToList();

    async Task<CanalAgente.Respuesta> AgregarContrasena(AlmacenAgente.Estado e, CanalAgente.Peticion p, bool esAdministrador, CancellationToken ct)
    {
        if (!esAdministrador)
            return new CanalAgente.Respuesta(false, "Solo un administrador de Windows puede cambiar las contraseñas de este equipo.");
        var nombre = p.Nombre?.Trim();
        if (ReglasContrasena.ValidarNombre(nombre) is { } errorNombre)
            return new CanalAgente.Respuesta(false, errorNombre);
        if (ReglasContrasena.Validar(p.Propia) is { } errorContrasena)
            return new CanalAgente.Respuesta(false, errorContrasena);

        var lista = e.ListaContrasenas;
        if (lista.Any(c => string.Equals(c.Nombre, nombre, StringComparison.CurrentCultureIgnoreCase)))
            return new CanalAgente.Respuesta(false, $"Ya hay una contraseña llamada «{nombre}». Elimínala primero o usa otro nombre.");
        if (lista.Count >= CanalAgente.MaxContrasenas)
            return new CanalAgente.Respuesta(false, $"Este equipo ya tiene {CanalAgente.MaxContrasenas} contraseñas (el máximo). Elimina una para agregar otra.");

        var actualizada = lista.Append(new AlmacenAgente.ContrasenaEquipo(nombre, p.Propia, DateTimeOffset.UtcNow)).ToList();
        return await Guardar(e, actualizada, $"Contraseña «{nombre}» agregada.", ct);
    }

    async Task<CanalAgente.Respuesta> QuitarContrasena(AlmacenAgente.Estado e, CanalAgente.Peticion p, bool esAdministrador, CancellationToken ct)
    {
        if (!esAdministrador)
            return new CanalAgente.Respuesta(false, "Solo un administrador de Windows puede cambiar las contraseñas de este equipo.");
        var lista = e.ListaContrasenas;
        var actualizada = lista.Where(c => !string.Equals(c.Nombre, p.Nombre?.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (actualizada.Count == lista.Count)
            return new CanalAgente.Respuesta(false, "No existe una contraseña con ese nombre.");
        return await Guardar(e, actualizada, $"Contraseña «{p.Nombre?.Trim()}» eliminada.", ct);
    }

    /// <summary>
    /// Aplica la lista de contraseñas adicionales al motor y, si la acepta, la guarda.
    /// </summary>
    async Task<CanalAgente.Respuesta> Guardar(AlmacenAgente.Estado e, List<AlmacenAgente.ContrasenaEquipo> lista, string registro, CancellationToken ct)
    {
        if (_motor.Ruta is null || !await _motor.AplicarContrasenas(lista.Select(c => c.Valor).ToList(), ct))
            return new CanalAgente.Respuesta(false, "Bravator Remoto no aceptó el cambio (¿está instalado y actualizado?).");
        var actualizado = e with { Contrasenas = lista, Propia = null };
        _almacen.Guardar(actualizado);
        _propiaEnMotor = true;
        _log.LogInformation("{Registro} El equipo tiene {N} contraseña(s) adicional(es).", registro, lista.Count);
        return new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, Inscrito: e.Llave is not null, TienePropia: lista.Count > 0, Contrasenas: Info(actualizado));
    }

    /// <summary>
    /// El ID del equipo: el del motor, el ya guardado o, si no hay ninguno, el que asigne el
    /// servidor a partir de la huella de la máquina. Se reintenta cada 30 segundos.
    /// </summary>
    private async Task<string> ObtenerIdEquipo(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_motor.Ruta is not null && await _motor.ObtenerId(ct) is { } id) return id;
            if (_almacen.Leer().RustDeskId is { } guardado) return guardado;
            if (UuidMaquina() is { } uid)
            {
                var (llave, _) = _almacen.LlaveFirma();
                try
                {
                    if (await _servidor.PedirId(uid, llave, ct) is { Length: > 0 } asignado)
                    {
                        _log.LogInformation("ID del equipo asignado por el servidor: {Id}.", asignado);
                        return asignado;
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { }
                finally { llave.Dispose(); }
            }
            _log.LogInformation("Esperando el ID del equipo (sin red o sin respuesta del servidor)…");
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
        return null;
    }

    /// <summary>Sin motor no hay nada que aplicar: se da por hecho.</summary>
    private Task<bool> AplicarEnRustDesk(string contrasena, CancellationToken ct)
        => _motor.Ruta is null ? Task.FromResult(true) : _motor.Aplicar(contrasena, ct);

    /// <summary>
    /// Manda al servidor el nombre del equipo, el usuario de la consola, el sistema operativo y la
    /// versión del agente, para mostrarlos en el panel. Como mucho cada 6 horas.
    /// </summary>
    private async Task InformarEquipo(string rid, CancellationToken ct)
    {
        if (DateTimeOffset.UtcNow - _ultimoInforme < TimeSpan.FromHours(6)) return;

        var (llave, _) = _almacen.LlaveFirma();
        try
        {
            var codigo = await _servidor.Informar(
                rid, Environment.MachineName, UsuarioConsola() ?? "", SistemaOperativo(),
                ActualizadorAgente.Actual.ToString(3), llave, ct);
            if (codigo == HttpStatusCode.NoContent) _ultimoInforme = DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { }
        finally { llave.Dispose(); }
    }

    /// <summary>
    /// «windows / Windows 11 24H2 (compilación 26100)». El registro sigue diciendo «Windows 10» en
    /// Windows 11, así que se corrige por el número de compilación.
    /// </summary>
    private static string SistemaOperativo()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var v = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var nombre = v?.GetValue("ProductName") as string ?? "Windows";
            int compilacion = int.TryParse(v?.GetValue("CurrentBuildNumber") as string, out var c)
                ? c : Environment.OSVersion.Version.Build;
            if (compilacion >= 22000) nombre = nombre.Replace("Windows 10", "Windows 11");
            var version = v?.GetValue("DisplayVersion") as string ?? v?.GetValue("ReleaseId") as string;
            return $"windows / {nombre}{(version is null ? "" : " " + version)} (compilación {compilacion})";
        }
        catch (Exception) { return "windows"; }
    }

    /// <summary>El usuario de la sesión de la consola, o null si no hay ninguno.</summary>
    private static string UsuarioConsola()
    {
        if (!WTSQuerySessionInformation(nint.Zero, WTSGetActiveConsoleSessionId(), 5 /* WTSUserName */,
                out var p, out _)) return null;
        try { return Marshal.PtrToStringUni(p) is { Length: > 0 } n ? n : null; }
        finally { WTSFreeMemory(p); }
    }

    /// <summary>
    /// Atiende una orden recibida por el canal del agente. Cambiar las contraseñas adicionales
    /// exige que quien la manda sea administrador de Windows.
    /// </summary>
    public async Task<CanalAgente.Respuesta> Atender(CanalAgente.Peticion p, CancellationToken ct, bool esAdministrador = false)
    {
        await _candado.WaitAsync(ct);
        try
        {
            try
            {
                var e = await IdAlDia(_almacen.Leer(), ct);
                return p.Op switch
                {
                    "estado" => new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, Inscrito: e.Llave is not null, TienePropia: e.ListaContrasenas.Count > 0, Contrasenas: Info(e)),
                    "agregar-contrasena" => await AgregarContrasena(e, p, esAdministrador, ct),
                    "quitar-contrasena" => await QuitarContrasena(e, p, esAdministrador, ct),
                    "rotar-contrasena" => await RotarLocal(e, "a petición de quien está en el equipo", ct),
                    "contrasena" => new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, Inscrito: e.Llave is not null, Contrasena: e.Contrasena),
                    "intercambio" => e.RustDeskId is null
                        ? new CanalAgente.Respuesta(false, "Este equipo aún no tiene ID.")
                        : new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, Contrasena: MotorBravator.Intercambio.Nueva()),
                    "inscribir" => await Inscribir(e, p, ct),
                    "confirmar" => await Confirmar(e, ct),
                    _ => new CanalAgente.Respuesta(false, "Operación desconocida."),
                };
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return new CanalAgente.Respuesta(false, "El agente no pudo comunicarse con el servidor.");
            }
        }
        finally { _candado.Release(); }
    }

    /// <summary>
    /// Comprueba el ID con el motor. Si ha cambiado, lo inscrito con el anterior deja de valer y
    /// hay que volver a inscribir el equipo.
    /// </summary>
    private async Task<AlmacenAgente.Estado> IdAlDia(AlmacenAgente.Estado e, CancellationToken ct)
    {
        if (_motor.Ruta is null || await _motor.ObtenerId(ct) is not { } id || id == e.RustDeskId) return e;
        _log.LogWarning("El ID del motor cambió ({Antes} → {Ahora}): hay que volver a inscribir el equipo.", e.RustDeskId, id);
        e = e with { RustDeskId = id, Llave = null, Version = 0, Pendiente = null, PropiaServidor = null };
        _almacen.Guardar(e);
        if (e.Contrasena is { } contrasena) await AplicarEnRustDesk(contrasena, ct);
        return e;
    }

    /// <summary>
    /// Primera parte de la inscripción: tras verificar la sesión del dueño con el servidor, genera
    /// una llave del equipo y una contraseña nueva, cifra la contraseña con esa llave y envuelve la
    /// llave para la computadora del dueño. Todo queda pendiente hasta <see cref="Confirmar"/>.
    /// </summary>
    private async Task<CanalAgente.Respuesta> Inscribir(AlmacenAgente.Estado e, CanalAgente.Peticion p, CancellationToken ct)
    {
        if (e.RustDeskId is null)
            return new CanalAgente.Respuesta(false, "Este equipo todavía no tiene ID.");
        if (string.IsNullOrEmpty(p.Acceso) || p.Dispositivo is not { } dispositivo)
            return new CanalAgente.Respuesta(false, "Falta la sesión del dueño.");

        var (dueno, razon) = await _servidor.VerificarDueno(p.Acceso, e.RustDeskId, dispositivo, ct);
        if (dueno is null) return new CanalAgente.Respuesta(false, razon);

        var llave = Boveda.NuevaLlaveEquipo();
        var contrasena = MotorRustDesk.GenerarContrasena();
        int version = dueno.VersionActual + 1;
        var secreto = Boveda.CifrarSecreto(contrasena, llave, e.RustDeskId, version);
        var sobre = Boveda.Envolver(llave, dueno.PublicaDispositivo);

        _almacen.Guardar(e with { Pendiente = new AlmacenAgente.Inscripcion(contrasena, llave, version) });
        var (clave, _) = _almacen.LlaveFirma();
        using (clave)
        {
            return new CanalAgente.Respuesta(true, RustDeskId: e.RustDeskId, PublicaAgente: clave.ExportSubjectPublicKeyInfo(), Cifrado: secreto, Sobre: sobre, Version: version);
        }
    }

    /// <summary>
    /// Segunda parte de la inscripción: si la bóveda del servidor ya tiene la versión pendiente, se
    /// adoptan la llave y la contraseña nuevas como propias y se aplica la contraseña al motor.
    /// </summary>
    private async Task<CanalAgente.Respuesta> Confirmar(AlmacenAgente.Estado e, CancellationToken ct)
    {
        var p = e.Pendiente;
        if (p is null || e.RustDeskId is null)
            return new CanalAgente.Respuesta(false, "No hay inscripción en curso.");

        // La versión del servidor tiene que ser la pendiente.
        var (llave, _) = _almacen.LlaveFirma();
        using (llave)
        {
            var (b, codigo) = await _servidor.Estado(e.RustDeskId, llave, ct);
            if (b is null)
                return new CanalAgente.Respuesta(false, codigo == HttpStatusCode.Forbidden ? "El servidor aún no autoriza a este agente." : "El servidor no respondió.");
            if (b.Version != p.Version)
                return new CanalAgente.Respuesta(false, "La bóveda no tiene la contraseña nueva: vuelve a intentarlo.");
        }

        _almacen.Guardar(e with { Llave = p.Llave, Contrasena = p.Contrasena, Version = p.Version, Pendiente = null, PropiaServidor = null });
        CryptographicOperations.ZeroMemory(p.Llave);

        bool ok = await AplicarEnRustDesk(p.Contrasena, ct);
        _log.LogInformation("Equipo inscrito (versión {Version}).", p.Version);
        return new CanalAgente.Respuesta(ok, ok ? null : "La bóveda quedó lista, pero RustDesk no aceptó la contraseña.", e.RustDeskId, true, p.Contrasena);
    }
}
