using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using FenriRia.App.Servicios;
using FenriRia.App.Views;
using FenriRia.Cripto;

using Application = System.Windows.Application;

namespace FenriRia.App.ViewModels;

/// <summary>Pantalla de inicio: identificador de este equipo, contraseña de ayuda y conectar por identificador.
/// <para>
/// Al iniciar sesión se vuelve a proteger la contraseña de ayuda en la bóveda y, si la bóveda no estaba
/// disponible, se reintenta cada minuto.
/// </para>
/// </summary>
public partial class InicioViewModel : ObservableObject
{
    private readonly RustDesk _rustDesk;
    private readonly AlmacenLocal _almacen;
    private readonly BovedaEsteEquipo _boveda;

    /// <summary>Pide al servidor la sesión del Motor Bravator al conectar.</summary>
    private readonly ApiCuentas _api;

    private readonly Configuracion _config;
    private DispatcherTimer? _reintento;
    private bool _hayAgente;
    private string? _contrasenaAgente;

    /// <summary>ID de este equipo, ya formateado en grupos.</summary>
    [ObservableProperty]
    private string _idEsteEquipo = "…";

    [ObservableProperty]
    private bool _mostrarContrasena;

    /// <summary>Mensaje de estado que se muestra al usuario.</summary>
    [ObservableProperty]
    private string? _aviso;

    private readonly Bandeja _bandeja;
    private readonly Preferencias _preferencias;

    public InicioViewModel(RustDesk rustDesk, AlmacenLocal almacen, BovedaEsteEquipo boveda, Bandeja bandeja,
        Preferencias preferencias, ApiCuentas api, Configuracion config)
    {
        _rustDesk = rustDesk;
        _almacen = almacen;
        _boveda = boveda;
        _bandeja = bandeja;
        _preferencias = preferencias;
        _api = api;
        _config = config;
        // The constructor cannot await, so loading runs in the background and may retry for about
        // a minute before the ID and password appear.
        _ = CargarId();

        // Releer la contraseña de ayuda cada minuto mantiene la copia local al día.
        var temporizador = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // A DispatcherTimer ticks on the UI thread, so the property notifications raised by the
        // reload stay on that thread.
        temporizador.Tick += async (_, _) => await CargarContrasena();
        temporizador.Start();
    }

    /// <summary>Se llama al <b>iniciar sesión</b>: protege la contraseña de ayuda en la bóveda y vuelve a leerla.</summary>
    public async Task AlIniciarSesion()
    {
        var error = await _boveda.Proteger(forzar: false);
        if (error is not null)
        {
            Aviso = error;
        }
        await CargarContrasena();

        // Si no se pudo guardar en la bóveda, se reintenta más tarde.
        if (error?.StartsWith("No se pudo guardar en la bóveda") == true)
        {
            ReintentarProteccion();
        }
    }

    /// <summary>Vuelve a intentar guardar la contraseña de ayuda en la bóveda del equipo cada minuto (máximo
    /// 20) hasta conseguirlo; al terminar vuelve a leer el ID.</summary>
    private void ReintentarProteccion()
    {
        // Only one retry timer runs at a time, so a second login while retries are pending does
        // not start another.
        if (_reintento is not null) return;
        var intentos = 0;
        _reintento = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _reintento.Tick += async (_, _) =>
        {
            intentos++;
            var error = await _boveda.Proteger(forzar: false);
            var siReintentes = error?.StartsWith("No se pudo guardar en la bóveda") == true;
            // Retrying stops on success, on any error other than the vault-save failure, or after
            // 20 ticks (about 20 minutes).
            if (!siReintentes || intentos >= 20)
            {
                _reintento?.Stop();
                // Cleared so that a later login can start a fresh retry cycle.
                _reintento = null;
                // A vault-save failure that outlasts the 20 attempts is not shown again; other
                // errors are.
                if (error is not null && !siReintentes) Aviso = error;
                // Reloading the ID also reloads the password.
                await CargarId();
            }
        };
        _reintento.Start();
    }

    /// <summary>Indica si RustDesk está instalado en este equipo.</summary>
    public bool RustDeskInstalado => _rustDesk.Instalado;

    /// <summary>Con el Agente corriendo, la contraseña se lee de la bóveda (<see cref="BovedaEsteEquipo"/>); sin él,
    /// de <see cref="AlmacenLocal"/>.</summary>
    private string? ContrasenaActual => _hayAgente ? _contrasenaAgente : _almacen.ContrasenaEsteEquipo;

    /// <summary>Indica si hay una contraseña de ayuda conocida para este equipo.</summary>
    public bool TieneContrasena => ContrasenaActual is not null;

    /// <summary>
    /// The mask has a fixed length, so it does not reveal the length of the real password.
    /// </summary>
    public string ContrasenaVisible => ContrasenaActual is { } clave
        ? (MostrarContrasena ? clave : "••••-••••-••••-••••")
        : "Sin configurar";

    /// <summary>
    /// ContrasenaVisible is computed, so it must be notified by hand when the toggle changes.
    /// </summary>
    partial void OnMostrarContrasenaChanged(bool value) => OnPropertyChanged(nameof(ContrasenaVisible));

    /// <summary>
    /// Refreshes whether the Agente is running and its password; both fields are always set
    /// together.
    /// </summary>
    private async Task CargarContrasena()
    {
        (_hayAgente, _contrasenaAgente) = await _boveda.ContrasenaDelAgente();
        OnPropertyChanged(nameof(TieneContrasena));
        OnPropertyChanged(nameof(ContrasenaVisible));
    }

    /// <summary>Con el Agente de pantalla corriendo, el ID de este equipo se lee de la bóveda; sin él, de
    /// la instalación de RustDesk del sistema. Al obtenerlo, carga la contraseña.</summary>
    private async Task CargarId()
    {
        // The Agente's vault takes priority over the installed RustDesk.
        var id = await _boveda.IdDelAgente() ?? await _rustDesk.ObtenerId();
        // Up to 20 more tries, 3 seconds apart, so about a minute passes before giving up with "No
        // disponible".
        for (var intento = 0; id is null && intento < 20; intento++)
        {
            IdEsteEquipo = "Obteniendo…";
            await Task.Delay(TimeSpan.FromSeconds(3));
            id = await _boveda.IdDelAgente() ?? await _rustDesk.ObtenerId();
        }
        // FormatearId groups a 9- or 10-digit ID as 3, 3 and the rest: 123456789 becomes 123 456
        // 789 and 1234567890 becomes 123 456 7890. Anything else is shown unchanged.
        IdEsteEquipo = id is null ? "No disponible" : FormatearId(id);
        await CargarContrasena();
    }

    /// <summary>RustDesk entrega el ID como un número corrido; se muestra en grupos para que se lea y se dicte mejor.</summary>
    public static string FormatearId(string id) => id.All(char.IsDigit) && id.Length is 9 or 10
        ? $"{id[..3]} {id[3..6]} {id[6..]}"
        : id;

    [RelayCommand]
    private void AlternarContrasena() => MostrarContrasena = !MostrarContrasena;

    [RelayCommand]
    private void CopiarId() => Aviso = Portapapeles.Copiar(IdEsteEquipo.Replace(" ", ""))
        ? "ID copiado."
        : "El portapapeles está ocupado por otro programa: intenta de nuevo.";

    [RelayCommand]
    private void CopiarContrasena()
    {
        if (ContrasenaActual is not { } clave) return;
        Aviso = Portapapeles.Copiar(clave)
            ? "Contraseña copiada."
            : "El portapapeles está ocupado por otro programa: intenta de nuevo.";
    }

    /// <summary>Crea una contraseña de ayuda nueva en este equipo y deja de aceptar la anterior. Sin Agente corriendo
    /// se fija directamente en el RustDesk instalado.</summary>
    [RelayCommand]
    private async Task NuevaContrasena()
    {
        if (!DialogoConfirmar.Preguntar(Application.Current.MainWindow, "¿Generar otra contraseña de ayuda?",
                "La contraseña actual dejará de funcionar, también para quien te esté ayudando ahora.",
                "Generar otra")) return;

        // Refreshes _hayAgente first so the branch below matches the current state of the Agente.
        await CargarContrasena();

        if (_hayAgente)
        {
            Aviso = "Generando contraseña nueva…";
            // A missing SesionApp service counts the same as an inactive session.
            if (App.Servicios.GetService(typeof(SesionApp)) is not SesionApp sesion || !sesion.Activa)
            {
                // Sin sesión iniciada, la contraseña se rota directamente en el Agente.
                var error = await _boveda.RotarEnAgente();
                Aviso = error ?? "Contraseña nueva aplicada (la anterior ya no funciona).";
                await CargarContrasena();
                MostrarContrasena = true;
                return;
            }
            // Con sesión, la nueva se protege en la bóveda.
            var aviso = await _boveda.Proteger(forzar: true);
            Aviso = aviso ?? "Inicia sesión para generar una contraseña nueva (queda guardada en tu bóveda).";
            await CargarContrasena();
            MostrarContrasena = true;
            return;
        }

        if (!RustDeskInstalado)
        {
            Aviso = "Este equipo no tiene el agente de FenriRia: reinstala FenriRia.";
            return;
        }
        var nueva = RustDesk.GenerarContrasena();
        // The password is stored locally only after RustDesk accepts it, so the local copy never
        // holds one that was rejected.
        if (!await _rustDesk.FijarContrasenaPermanente(nueva))
        {
            Aviso = "No se cambió la contraseña: se canceló el permiso de administrador, o falta el servicio de " +
                "FenriRia (reinstala la app).";
            return;
        }
        _almacen.ContrasenaEsteEquipo = nueva;
        MostrarContrasena = true;
        // Raised explicitly because MostrarContrasena may already be true, and then its change
        // handler does not fire.
        OnPropertyChanged(nameof(TieneContrasena));
        OnPropertyChanged(nameof(ContrasenaVisible));
        Aviso = "Contraseña nueva aplicada (la anterior ya no funciona). Conexiones sin uso se cortan a los 10 min.";

        // Se deja lista también la copia protegida en la bóveda.
        var fallo = await _boveda.Proteger(forzar: true);
        // The new password is already active, so a vault failure only extends the success message.
        if (fallo is not null) Aviso = $"Contraseña nueva aplicada. {fallo}";
    }

    [RelayCommand]
    private async Task Conectar()
    {
        // Spaces are removed so a grouped ID can be pasted. Anything shorter than 6 characters is
        // rejected.
        var id = IdDestino.Replace(" ", "").Trim();
        if (id.Length < 6)
        {
            Aviso = "Escribe el ID del equipo.";
            return;
        }

        var dialogo = new DialogoTexto($"Contraseña de {FormatearId(id)}", "Contraseña", null, true)
            { Owner = Application.Current.MainWindow }
            .ConAyuda("Es la contraseña de ayuda que aparece en esa computadora, en «Permite que te ayuden», o una de " +
                "sus contraseñas adicionales. Viaja cifrada de punta a punta.")
            .ConBoton("Conectar");
        if (dialogo.ShowDialog() != true || dialogo.Valor1.Length == 0) return;
        var contrasena = dialogo.Valor1;

        try
        {
            Aviso = $"Conectando con {FormatearId(id)} por el Motor Bravator…";
            // Con sesión de la plataforma se pide la sesión del Motor con la cuenta; sin ella, sin cuenta.
            var sesionApp = App.Servicios.GetService(typeof(SesionApp)) as SesionApp;
            // Kept as a factory because VisorMotor receives it and can ask for a session again.
            Func<Task<SesionMotorDto>> pedir = sesionApp?.Activa == true
                ? () => _api.SesionMotor(id)
                : () => _api.SesionMotorSinCuenta(id);
            SesionMotorDto sesion;
            try
            {
                // Only a NotFound whose message mentions "libreta" retries without an account. Any
                // other ErrorApi, including one from that retry, goes to the outer handlers.
                sesion = await pedir();
            }
            catch (ErrorApi err) when (err.Estado == System.Net.HttpStatusCode.NotFound && err.Message.Contains("libreta"))
            {
                // El equipo no está en la libreta: se pide la sesión sin cuenta.
                pedir = () => _api.SesionMotorSinCuenta(id);
                // pedir was replaced, so VisorMotor also keeps using the request without an
                // account.
                sesion = await pedir();
            }
            // The key is derived from the password and the ID off the UI thread.
            var clave = await Task.Run(() => AutorizacionMotor.Clave(contrasena, id));
            // Authority keeps only the host and any non-default port of the configured server.
            var servidor = new Uri(_config.Servidor).Authority;
            Aviso = $"Verificando la contraseña de {FormatearId(id)}…";
            var falla = await VentanaMotor.AbrirValidando(new VisorMotor(FormatearId(id), sesion, servidor, clave, pedir), false,
                paso => Aviso = $"{FormatearId(id)}: {paso}");
            // A null result clears the notice.
            Aviso = falla is null ? null : $"No se pudo conectar con {FormatearId(id)}: {falla}";
        }
        catch (ErrorApi e) when ((e.Estado == System.Net.HttpStatusCode.NotFound || e.Estado == System.Net.HttpStatusCode.Conflict) && _rustDesk.Instalado)
        {
            // RustDesk is the fallback only for NotFound or Conflict from the Motor, and only if
            // it is installed. Otherwise the error's message is shown.
            _rustDesk.Conectar(id, contrasena);
            Aviso = $"Abriendo conexión con {FormatearId(id)}…";
            if (_preferencias.OcultarAlConectar)
            {
                _bandeja.OcultarPorConexion($"Conectando a {FormatearId(id)}. FenriRia sigue aquí, junto al reloj.");
            }
        }
        catch (ErrorApi e)
        {
            Aviso = e.Message;
        }
    }

    [ObservableProperty]
    private string _idDestino = "";
}
