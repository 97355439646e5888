using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Threading;
using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// <summary>
/// La sesión viva: tokens, mis datos, mis dispositivos, y la renovación/inactividad.
/// </summary>
public class SesionApp
{
    private readonly ApiCuentas _api;
    private readonly AlmacenLocal _almacen;
    private readonly Configuracion _config;
    private readonly Preferencias _preferencias;

    public Yo? Usuario { get; private set; }
    public bool Activa => _acceso is not null;
    public LlavesDispositivo Llaves { get; }
    public Guid? Dispositivo { get; private set; }
    public string? EstadoDispositivo { get; private set; }

    public string Huella => Llaves.Huella;

    public event Action? Cambio;
    public event Action<string>? Bloqueada;

    /// <summary>
    /// Tick cada 30 s para revisar la inactividad y renovar el acceso.
    /// </summary>
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(30) };
    private DateTime _ultimaActividad = DateTime.UtcNow;

    /// <summary>Por defecto, el nombre de la máquina.</summary>
    public string NombreDispositivo { get; private set; } = Environment.MachineName;

    public SesionApp(
        ApiCuentas api,
        AlmacenLocal almacen,
        Configuracion config,
        Preferencias preferencias
    )
    {
        _preferencias = preferencias;
        _api = api;
        _almacen = almacen;
        _config = config;

        // El alta de dispositivos existe solo en el servidor que lo generó.
        Llaves = almacen.ObtenerLlaves(out var dispositivo, config.Servidor);
        Dispositivo = dispositivo;

        // Enganches del ApiCuentas hacia la sesión, en vez de pasarla entera.
        _api.ObtenerAcceso = () => _acceso;
        _api.Renovar = RenovarAhora;

        // Actividad global: cualquier tecla o clic reinicia la cuenta
        // regresiva de inactividad.
        System.Windows.Input.InputManager.Current.PreProcessInput += (_, e) =>
        {
            // Only button, key and wheel input count. Mouse movement alone does not delay the
            // lock.
            if (
                e.StagingItem.Input
                    is System.Windows.Input.MouseButtonEventArgs
                        or System.Windows.Input.KeyEventArgs
                        or System.Windows.Input.MouseWheelEventArgs
            )
            {
                _ultimaActividad = DateTime.UtcNow;
            }
        };

        _reloj.Tick += async (_, _) => await Revisar();
    }

    // Una renovación a la vez: sin coordinación, dos pasos casi simultáneos
    // usarían el mismo token de renovación y se pisarían.
    private readonly SemaphoreSlim _renovando = new(1, 1);

    private string? _acceso;
    private string? _renovacion;
    private DateTime _ultimaRenovacion;

    /// <summary>Inicia la sesión con el resultado de un login exitoso.</summary>
    public async Task Iniciar(RespuestaAuth listo)
    {
        _acceso = listo.Acceso;
        _renovacion = listo.Renovacion;
        // Both clocks restart, so a fresh login is neither locked for old inactivity nor renewed
        // on the first tick.
        _ultimaRenovacion = _ultimaActividad = DateTime.UtcNow;
        if (listo.Dispositivo is not null)
            _almacen.TokenDispositivoRecordado = listo.Dispositivo;
        Usuario = await _api.ObtenerYo();
        await AsegurarDispositivo();

        _reloj.Start();
        Cambio?.Invoke();
        // Fire and forget. EntregarRecordadas swallows only API, HTTP and crypto errors.
        _ = EntregarRecordadas();
    }

    /// <summary>
    /// Entrega automática de contraseñas: si este equipo ya es de confianza y
    /// hay otros equipos esperando una contraseña recordada, se la pasa sin
    /// pedirla (el sobre se abre localmente y se vuelve a envolver para cada
    /// destino). Silencioso: sin red o sin nada pendiente no pasa nada.
    /// </summary>
    private async Task EntregarRecordadas()
    {
        // Only an approved device with a known id can forward passwords.
        if (EstadoDispositivo != "Aprobado" || Dispositivo is not { } propio)
            return;
        try
        {
            var faltantes = await _api.RecordadasFaltantes(propio);
            if (faltantes.Count == 0)
                return;
            var entregas = new List<(string RustDeskId, Guid Destino, byte[] Sobre)>();
            // Un sobre por enlace; el sobre del equipo propio se abre una sola vez.
            foreach (var grupo in faltantes.GroupBy(f => f.RustDeskId))
            {
                var rec = await _api.Recordada(grupo.Key, propio);
                // A link with no envelope for this device is skipped. Its pending destinations
                // stay pending.
                if (rec is null)
                    continue;
                // This is the opened key in plain form. The finally below zeroes it even if
                // wrapping for a destination throws.
                var llave = Boveda.Abrir(rec.Sobre, Llaves.Cifrado);
                try
                {
                    entregas.AddRange(
                        grupo.Select(f => (
                            f.RustDeskId,
                            f.Dispositivo,
                            Sobre: Boveda.Envolver(llave, f.PublicaCifrado)
                        ))
                    );
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(llave);
                }
            }
            // The signature covers exactly this list of envelopes. If every group was skipped,
            // nothing is sent.
            if (entregas.Count > 0)
                await _api.EntregarRecordadas(
                    propio,
                    entregas,
                    Llaves.Firmar(MensajesFirmados.RecordadaSobres(entregas))
                );
        }
        catch (Exception ex)
            when (ex is ErrorApi or HttpRequestException or CryptographicException) { }
    }

    /// <summary>Cierre voluntario (desde la cuenta o el hub).</summary>
    public async Task Cerrar(bool olvidarEquipo = false)
    {
        if (_renovacion is not null)
            await _api.CerrarSesion(_renovacion, olvidarEquipo);
        if (olvidarEquipo)
            OlvidarSesionGuardada();
        Limpiar();
        Cambio?.Invoke();
    }

    /// <summary>
    /// La cuenta solo sobrevive al cierre de la app si el usuario quiso
    /// "mantener mi sesión" Y dejó guardada la sesión en este equipo.
    /// </summary>
    public bool MantenerAbierta => _preferencias.MantenerSesion && TieneSesionGuardada;

    public bool TieneSesionGuardada
    {
        get
        {
            var g = _almacen.SesionGuardada;
            return g is not null && g.Expira > DateTimeOffset.UtcNow;
        }
    }

    public AlmacenLocal.DatosSesionGuardada? SesionGuardada => _almacen.SesionGuardada;

    public async Task GuardarEnEsteEquipo()
    {
        // Without Windows verification, nothing is created and Cambio is not raised.
        if (!await VerificacionWindows.CuentaProtegida())
            return;
        try
        {
            // El TPM firma despacio: fuera de la UI.
            var (llave, enTpm) = await Task.Run(LlaveSesion.Crear);
            using (llave)
            {
                var g = await _api.GuardarSesion(
                    llave.ExportSubjectPublicKeyInfo(),
                    NombreDispositivo
                );
                _almacen.SesionGuardada = new AlmacenLocal.DatosSesionGuardada(
                    g.Id,
                    g.Expira,
                    Usuario?.Correo ?? "",
                    enTpm
                );
            }
        }
        catch (Exception ex) when (ex is ErrorApi or CryptographicException)
        {
            // Both the stored record and the key are removed, so a failed save leaves no
            // half-saved session.
            OlvidarSesionGuardada();
        }
        Cambio?.Invoke();
    }

    public enum ResultadoDesbloqueo
    {
        Listo,
        Cancelado,
        SinRed,
        Rechazada,
    }

    /// <summary>
    /// Reanuda la cuenta de este equipo. El reto lo firma la llave guardada.
    /// </summary>
    public async Task<(ResultadoDesbloqueo, string? Aviso)> Desbloquear()
    {
        var g = _almacen.SesionGuardada;
        // An expired session is discarded and reported as Rechazada, not as SinRed.
        if (g is null || g.Expira <= DateTimeOffset.UtcNow)
        {
            OlvidarSesionGuardada();
            return (ResultadoDesbloqueo.Rechazada, null);
        }
        // Antes de liberar el secreto: igual que Ajustes, la llave firma solo
        // si Windows reconoce a la persona presente.
        if (!await VerificacionWindows.CuentaProtegida())
        {
            // A failed Windows check also discards the saved session, so it must be saved again
            // later.
            OlvidarSesionGuardada();
            return (ResultadoDesbloqueo.Rechazada, null);
        }

        using var llave = LlaveSesion.Abrir();
        if (llave is null)
        {
            OlvidarSesionGuardada();
            return (ResultadoDesbloqueo.Rechazada, null);
        }
        // The same seconds value goes into the signed message and into Reanudar; the two must
        // match.
        var unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // El TPM firma despacio: nunca en la UI.
        var firma = await Task.Run(() => LlaveSesion.Firmar(llave, MensajesFirmados.Reanudar(g.Id, unix)));
        // Sin red no cuenta como rechazo: la sesión guardada se conserva
        // para el siguiente intento.
        var (r, rechazada) = await _api.Reanudar(g.Id, unix, firma);
        if (r?.Paso == "listo")
        {
            // Success runs the full login path: user data, device check, timer and deliveries.
            await Iniciar(r);
            return (ResultadoDesbloqueo.Listo, null);
        }
        // Rechazo del servidor: la sesión guardada ya no sirve.
        if (rechazada)
        {
            OlvidarSesionGuardada();
            return (ResultadoDesbloqueo.Rechazada, r?.Error);
        }
        // Neither accepted nor rejected: the saved session is kept for a later attempt.
        return (ResultadoDesbloqueo.SinRed, r.Error);
    }

    private void OlvidarSesionGuardada()
    {
        _almacen.SesionGuardada = null;
        LlaveSesion.Borrar();
    }

    /// <summary>
    /// Actualiza el estado de confianza del equipo con la lista del servidor.
    /// </summary>
    public async Task RefrescarEstadoDispositivo()
    {
        if (!Activa || Dispositivo is not { } id)
            return;
        var lista = await _api.MisDispositivos();
        var este = lista.FirstOrDefault(d => d.Id == id);
        // If the device is missing from the list, the previous state is left unchanged;
        // re-registration happens only in AsegurarDispositivo.
        if (este is not null)
            EstadoDispositivo = este.Estado;
    }

    /// <summary>
    /// Si el dispositivo local ya no existe en el servidor (p.ej. se eliminó
    /// desde otro lado), lo registra de nuevo y lo guarda localmente.
    /// </summary>
    private async Task AsegurarDispositivo()
    {
        var lista = await _api.MisDispositivos();
        if (
            Dispositivo is { } id
            && lista.FirstOrDefault(d => d.Id == id) is { } este
        )
        {
            EstadoDispositivo = este.Estado;
            NombreDispositivo = este.Nombre ?? Environment.MachineName;
            return;
        }
        // El servidor ya no lo conoce, o nunca se registró: id nuevo.
        var nuevo = await _api.RegistrarDispositivo(
            Environment.MachineName,
            Llaves.PublicaCifrado,
            Llaves.PublicaFirma
        );
        Dispositivo = nuevo.Id;
        EstadoDispositivo = nuevo.Estado;
        // Stored under the current server, matching how the constructor loads it.
        _almacen.GuardarDispositivo(Llaves, nuevo.Id, _config.Servidor);
    }

    /// <summary>
    /// Cada tick: bloquea por inactividad (salvo que la sesión deba mantenerse
    /// abierta) y renueva el acceso; si la renovación falla, la sesión se pierde.
    /// </summary>
    private async Task Revisar()
    {
        if (!Activa)
            return;
        // Inactivity never locks while the session is meant to stay open. The email is captured
        // before Cerrar, because Limpiar nulls Usuario.
        if (
            !MantenerAbierta
            && DateTime.UtcNow - _ultimaActividad > TimeSpan.FromMinutes(_config.InactividadMinutos)
        )
        {
            var correo = Usuario?.Correo ?? "";
            await Cerrar();
            Bloqueada?.Invoke(correo);
            return;
        }
        // Ticks come every 30 s, so renewal happens between 8 and about 8.5 minutes after the last
        // one, as long as the session stays active.
        if (DateTime.UtcNow - _ultimaRenovacion > TimeSpan.FromMinutes(8) && !await RenovarAhora())
        {
            var correo = Usuario?.Correo ?? "";
            // Unlike the inactivity path, the server is not told here. The session is only dropped
            // locally.
            Limpiar();
            Cambio?.Invoke();
            Bloqueada?.Invoke(correo);
        }
    }

    /// <summary>
    /// El acceso vigente para colgarlo de un historial enviado. Si el token en
    /// curso tiene más de unos minutos, renueva antes y entrega el nuevo.
    /// </summary>
    public async Task<string?> AccesoVigente()
    {
        if (!Activa)
            return null;
        // Half of the 8-minute threshold in Revisar, so a handed-out token is never more than 4
        // minutes past its last renewal.
        if (DateTime.UtcNow - _ultimaRenovacion > TimeSpan.FromMinutes(4))
        {
            // Falla la renovación: no hay acceso que entregar.
            if (!await RenovarAhora())
                return null;
        }
        return _acceso;
    }

    /// <summary>La renovación real. Serializada: solo una a la vez.</summary>
    private async Task<bool> RenovarAhora()
    {
        // The token is read before waiting so that, once inside, a different value shows another
        // caller already renewed. Reading it after the wait would send a second renewal with a
        // token that was just replaced.
        var token = _renovacion;
        await _renovando.WaitAsync();
        try
        {
            // Null means the session was cleared while this call waited, so there is nothing to
            // renew.
            if (_renovacion is null)
                return false;
            // Otro tramo pudo renovar mientras esperábamos: el token en uso
            // cambió y el resultado ya está aquí.
            if (_renovacion != token)
                return true;
            var r = await _api.RenovarSesion(_renovacion);
            // On any other step the tokens and the timestamp stay as they were, and the caller
            // decides what failing means.
            if (r.Paso != "listo")
                return false;
            _acceso = r.Acceso;
            _renovacion = r.Renovacion;
            _ultimaRenovacion = DateTime.UtcNow;
            return true;
        }
        finally
        {
            _renovando.Release();
        }
    }

    private void Limpiar()
    {
        _reloj.Stop();
        _acceso = _renovacion = null;
        Usuario = null;
    }
}
