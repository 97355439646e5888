/*
 * Holds the state of the app shell: which screen is shown, through the Pantalla string, the menu
 * flags, and the notices about the session and about updates. It listens to events from the
 * session, from the account page and from the update service, and turns them into property
 * notifications. Commands that open the Libreta, Historial or Mi cuenta screens first go through
 * AsegurarSesion, which either unlocks the saved session or raises PedirInicioSesion. A one-minute
 * timer keeps retrying the unlock while the session is meant to stay open. The update command
 * passes progress text into TextoActualizacion and closes the app once the installer has been
 * launched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;

namespace FenriRia.App.ViewModels;

/// <summary>
/// Cáscara de la aplicación: estado visual y navegación interna.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    private readonly SesionApp _sesion;
    private readonly Actualizaciones _actualizaciones;

    [ObservableProperty] private bool _menuColapsado;
    [ObservableProperty] private bool _menuUsuarioAbierto;
    [ObservableProperty] private string _pantalla = "conectar";

    public InicioViewModel Inicio { get; }
    public LibretaViewModel Libreta { get; }
    public ConfiguracionViewModel Configuracion { get; }
    public HistorialViewModel Historial { get; }
    public MiCuentaViewModel MiCuenta { get; }

    public ShellViewModel(SesionApp sesion, InicioViewModel inicio, LibretaViewModel libreta, ConfiguracionViewModel configuracion, HistorialViewModel historial, MiCuentaViewModel miCuenta, Actualizaciones actualizaciones)
    {
        _actualizaciones = actualizaciones;
        // The update text is replaced only when no install is running, so a new check cannot
        // overwrite the progress or error message that the install is showing.
        actualizaciones.Cambio += () =>
        {
            OnPropertyChanged(nameof(HayActualizacion));
            if (!_actualizando) TextoActualizacion = TextoDisponible();
        };
        MiCuenta = miCuenta;
        // A session that the account page ends shows its message and asks for a login with no
        // email filled in.
        miCuenta.SesionTerminada += mensaje =>
        {
            AvisoSesion = mensaje;
            PedirInicioSesion?.Invoke(null);
        };
        _sesion = sesion;
        Inicio = inicio;
        Libreta = libreta;
        Configuracion = configuracion;
        Historial = historial;

        // Every derived property that reads the session is notified here; once no session is
        // active, the view falls back to the connect screen and the user menu is closed.
        _sesion.Cambio += () =>
        {
            OnPropertyChanged(nameof(SesionActiva));
            OnPropertyChanged(nameof(NombreUsuario));
            OnPropertyChanged(nameof(TituloPantalla));
            OnPropertyChanged(nameof(TextoBotonSesion));
            if (!SesionActiva)
            {
                Pantalla = "conectar";
                MenuUsuarioAbierto = false;
            }
        };

        // Si el relanzamiento en segundo plano no logra desbloquear la sesión, el shell pregunta a la página de inicio.
        _sesion.Bloqueada += correo =>
        {
            // The start page is asked only when no saved session remains; the email that the event
            // passes is handed on so the login can be prefilled.
            if (!_sesion.TieneSesionGuardada) PedirInicioSesion?.Invoke(correo);
        };

        // Si no volvió el internet, reintenta solo hasta abrir la sesión o que alguien la cierre.
        _reintento.Tick += async (_, _) => await Reintentar();
        // The timer runs for the whole life of the shell, and Reintentar decides on each tick
        // whether there is anything to do.
        _reintento.Start();
    }

    private readonly System.Windows.Threading.DispatcherTimer _reintento = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// A DispatcherTimer does not wait for an async handler, so without this flag an unlock that
    /// takes longer than a minute would overlap with the next tick.
    /// </summary>
    private bool _reintentando;

    private async Task Reintentar()
    {
        // No retry happens while one is already running, while a session is open, or when the
        // session is not set to stay open.
        if (_reintentando || SesionActiva || !_sesion.MantenerAbierta) return;
        _reintentando = true;
        try
        {
            var (resultado, aviso) = await _sesion.Desbloquear();
            // The button label reads TieneSesionGuardada, so it is refreshed after every unlock
            // attempt.
            OnPropertyChanged(nameof(TextoBotonSesion));
            // Cancelado and any other result leave AvisoSesion unchanged here, unlike in
            // AsegurarSesion.
            switch (resultado)
            {
                case SesionApp.ResultadoDesbloqueo.Listo:
                    AvisoSesion = null;
                    await Inicio.AlIniciarSesion();
                    await Libreta.Cargar();
                    break;
                case SesionApp.ResultadoDesbloqueo.SinRed:
                    // When aviso is null, the default text is used, followed by the note that a
                    // retry comes every minute.
                    AvisoSesion = (aviso ?? "Sin conexión con el servidor de Bravator.") + " Revisa tu internet; reintentamos cada minuto.";
                    break;
                case SesionApp.ResultadoDesbloqueo.Rechazada:
                    AvisoSesion = "Tu sesión guardada ya no es válida: inicia sesión.";
                    break;
            }
        }
        catch (Exception ex) when (ex is ErrorApi or HttpRequestException or TaskCanceledException)
        {
            // sigue sin red: se reintenta en el próximo minuto
        }
        finally
        {
            // Resetting the flag in finally releases the guard even when an exception that is not
            // caught here leaves the method.
            _reintentando = false;
        }
    }

    public event Action<string?>? PedirInicioSesion;

    public bool HayActualizacion => _actualizaciones.Disponible is not null;
    private string TextoDisponible()
    {
        var v = _actualizaciones.Disponible;
        if (v is null) return "";
        return $"Hay una versión nueva de FenriRia: {v.Version} (tienes la {Actualizaciones.Actual.ToString(3)})." + (string.IsNullOrWhiteSpace(v.Notas) ? "" : " " + v.Notas);
    }

    private bool _actualizando;

    [ObservableProperty] private string _textoActualizacion;

    [RelayCommand]
    private async Task Actualizar()
    {
        // Ignores repeated clicks while an install started from this shell is still running; the
        // Cambio handler also reads this flag.
        if (_actualizando) return;
        _actualizando = true;
        try
        {
            // Si no se pudo instalar (lo canceló el permiso o no se pudo lanzar), queda avisado en pantalla.
            var error = await _actualizaciones.Instalar(new Progress<string>(t => TextoActualizacion = t));
            // Null means the installer was launched. Any other value, including the message that
            // the update was put off, is shown to the user as it is.
            if (error is null)
            {
                TextoActualizacion = "Instalando… FenriRia se volverá a abrir al terminar.";
                // Damos un respiro para que el instalador arranque y salimos para soltar el .exe.
                await Task.Delay(1500);
                // The app leaves only on success, so a cancelled or failed install keeps it open
                // with the error on screen.
                Bandeja.SalirDeVerdad();
            }
            else TextoActualizacion = error;
        }
        finally
        {
            _actualizando = false;
        }
    }

    [ObservableProperty] private string? _avisoSesion;

    public bool SesionActiva => _sesion.Activa;
    public string NombreUsuario => _sesion.Usuario?.Nombre ?? "Sin sesión";

    public string TextoBotonSesion => _sesion.TieneSesionGuardada ? "Abrir mi sesión" : "Iniciar sesión";

    /// <summary>
    /// Any unknown screen name falls back to the "Conectar" title.
    /// </summary>
    public string TituloPantalla => Pantalla switch
    {
        "libreta" => "Libreta",
        "configuracion" => "Configuración",
        "historial" => "Historial",
        "micuenta" => "Mi cuenta",
        _ => "Conectar"
    };

    public bool EnConectar => Pantalla == "conectar";
    public bool EnLibreta => Pantalla == "libreta";
    public bool EnConfiguracion => Pantalla == "configuracion";
    public bool EnHistorial => Pantalla == "historial";
    public bool EnMiCuenta => Pantalla == "micuenta";

    /// <summary>
    /// The toolkit calls this hook when Pantalla changes; the computed properties that depend on it
    /// have to be notified by hand.
    /// </summary>
    partial void OnPantallaChanged(string value)
    {
        OnPropertyChanged(nameof(TituloPantalla));
        OnPropertyChanged(nameof(EnConectar));
        OnPropertyChanged(nameof(EnLibreta));
        OnPropertyChanged(nameof(EnConfiguracion));
        OnPropertyChanged(nameof(EnHistorial));
        OnPropertyChanged(nameof(EnMiCuenta));
    }

    [RelayCommand]
    private async Task IrMiCuenta()
    {
        // If there is no session, nothing changes: the screen stays the same and AsegurarSesion
        // has already set a notice or asked for a login.
        if (!await AsegurarSesion()) return;
        Pantalla = "micuenta";
        await MiCuenta.Cargar();
    }

    [RelayCommand]
    private async Task IrHistorial()
    {
        if (!await AsegurarSesion()) return;
        Pantalla = "historial";
        await Historial.Cargar();
    }

    /// <summary>
    /// The connect and settings screens open without a session.
    /// </summary>
    [RelayCommand]
    private void IrConectar() => Pantalla = "conectar";

    [RelayCommand]
    private void IrConfiguracion() => Pantalla = "configuracion";

    [RelayCommand]
    private async Task IrLibreta()
    {
        if (!await AsegurarSesion()) return;
        Pantalla = "libreta";
        await Libreta.Cargar();
    }

    [RelayCommand]
    private async Task IniciarSesion()
    {
        if (!await AsegurarSesion()) return;
        // IrLibreta calls AsegurarSesion again, which now returns true straight away because the
        // session is active.
        await IrLibreta();
    }

    /// <summary>Al abrir la app: arranca la revisión de versiones, abre la sesión guardada y carga la libreta.</summary>
    public async Task AlAbrir()
    {
        // The call is not awaited: the first update check runs while the saved session is being
        // opened.
        _actualizaciones.Iniciar();
        if (SesionActiva || !_sesion.TieneSesionGuardada) return;
        AvisoSesion = "Abriendo tu sesión…";
        // If the unlock fails, the placeholder is cleared only when AsegurarSesion did not replace
        // it with a more specific notice, such as the one for no network.
        if (await AsegurarSesion()) await Libreta.Cargar();
        else if (AvisoSesion == "Abriendo tu sesión…") AvisoSesion = null;
    }

    /// <summary>Desbloquea la sesión guardada si no hay sesión abierta; sin ella, manda a iniciar.
    /// Verdadero si al final hay sesión abierta.</summary>
    private async Task<bool> AsegurarSesion()
    {
        if (SesionActiva) return true;
        if (_sesion.TieneSesionGuardada)
        {
            var (resultado, aviso) = await _sesion.Desbloquear();
            OnPropertyChanged(nameof(TextoBotonSesion));
            switch (resultado)
            {
                case SesionApp.ResultadoDesbloqueo.Listo:
                    AvisoSesion = null;
                    await Inicio.AlIniciarSesion();
                    return true;
                case SesionApp.ResultadoDesbloqueo.Cancelado:
                    AvisoSesion = null;
                    return false;
                case SesionApp.ResultadoDesbloqueo.SinRed:
                    AvisoSesion = (aviso ?? "Sin conexión con el servidor de Bravator.") + " Revisa tu internet y vuelve a intentar.";
                    return false;
                // This branch covers Rechazada and any other result: it asks for a login with the
                // saved email filled in.
                default:
                    PedirInicioSesion?.Invoke(_sesion.SesionGuardada?.Correo);
                    return false;
            }
        }
        // With no saved session, a login is asked for with no email.
        PedirInicioSesion?.Invoke(null);
        return false;
    }

    [RelayCommand]
    private void AlternarMenu() => MenuColapsado = !MenuColapsado;

    [RelayCommand]
    private void AlternarMenuUsuario() => MenuUsuarioAbierto = !MenuUsuarioAbierto;

    [RelayCommand]
    private async Task CerrarSesion()
    {
        MenuUsuarioAbierto = false;
        await _sesion.Cerrar(true);
        // The label is refreshed after closing because it depends on whether a saved session still
        // exists.
        OnPropertyChanged(nameof(TextoBotonSesion));
    }

    /// <summary>
    /// Unlike IrLibreta, this opens the Libreta screen without checking for a session; it runs the
    /// start page's login step first.
    /// </summary>
    public async Task AlIniciarSesion()
    {
        await Inicio.AlIniciarSesion();
        Pantalla = "libreta";
        await Libreta.Cargar();
    }
}
