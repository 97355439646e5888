namespace FenriRia.App;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using FenriRia.App.Servicios;
using FenriRia.App.ViewModels;
using FenriRia.App.Views;

/// <summary>
/// Punto de entrada. Antes de WPF se comprueba la orden de configurar: la app se relanza
/// con "--configurar-rustdesk" al elevar RustDesk, y desde aquí se ordena y se cierra
/// sin mostrar ninguna ventana.
/// </summary>
public partial class App : System.Windows.Application
{
    private const string NombreInstancia = "Local\\FenriRia.App"; // Un ámbito para cada usuario.
    /// <summary>
    /// Held in a static field so the mutex, and with it this instance's ownership, lives as long as
    /// the process.
    /// </summary>
    private static Mutex? _unaInstancia;

    /// <summary>El contenedor de dependencias, accesible para las ventanas.</summary>
    public static IServiceProvider Servicios { get; private set; } = default!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length == 3 && e.Args[0] == "--configurar-rustdesk")
        {
            IConfiguration ajustes = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: true).Build();
            Configuracion cfgElevada = ajustes.GetSection("FenriRia").Get<Configuracion>() ?? new Configuracion();
            RustDesk rustDesk = new(cfgElevada, null);

            // The result of ConfigurarElevado becomes the exit code. A third argument that is not
            // an integer falls back to 10.
            Shutdown(rustDesk.ConfigurarElevado(e.Args[1], int.TryParse(e.Args[2], out int minutos) ? minutos : 10));
            return; // Salida temprana: no hay ventanas que mostrar.
        }

        // Recursos del aspecto: la paleta y la forma de las ventanas propias.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("Theme/BravatorEstilos.xaml", UriKind.Relative),
        });

        // La tipografía de la casa: ninguna ventana trae la suya, así que aquí se
        // decide de una vez para todas.
        Tipografia.Aplicar();

        // El tema se pinta ya, antes de crear la ventana. En las capturas puede
        // forzarse con BRAVATOR_CAPTURA_TEMA; si no, sale de las preferencias.
        string tema = Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA") is { Length: > 0 }
            && Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA_TEMA") is { Length: > 0 } t
            ? t
            : Preferencias.Cargar(new Configuracion()).Tema;
        // Preferences are read with a default Configuracion here because appsettings.json has not
        // been read yet.
        Temas.Aplicar(tema);

        // Orden de contraseña propia: solo el diálogo, sin la ventana principal.
        if (e.Args.Length == 1 && e.Args[0] == "--contrasena-propia")
        {
            // Without this, closing the dialog would end the app by itself. Here the exit code
            // comes only from Shutdown: 0 if accepted, 1 otherwise.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool ok = new PropiaLocalWindow().ShowDialog() == true;
            Shutdown(ok ? 0 : 1);
            return;
        }

        // Visor completo en proceso aparte: recibe por la entrada la sesión entera y
        // avisa por la salida cuando está conectado.
        if (e.Args.Length == 1 && e.Args[0] == "--visor-intercambio") { ShutdownMode = ShutdownMode.OnExplicitShutdown; AbrirIntercambio(); return; }

        // Una sola instancia de la app por cada usuario.
        _unaInstancia = new Mutex(true, NombreInstancia, out bool creada);
        // When captures or the notification test let a second instance go on, it shares the same
        // named event, and each Set wakes only one of the two.
        if (!creada)
        {
            // La instancia que ya corre se muestra; esta se cierra. Las capturas y la
            // prueba del aviso sí pueden convivir con ella.
            if (Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA") is not { Length: > 0 }
                && Environment.GetEnvironmentVariable("BRAVATOR_PRUEBA_AVISO") != "1")
            {
                // No se le avisa si se pidió desde la bandeja.
                if (!e.Args.Contains("--bandeja"))
                {
                    try
                    {
                        using EventWaitHandle aviso = EventWaitHandle.OpenExisting("Local\\FenriRia.App.Mostrar");
                        aviso.Set();
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                    }
                }
                // Shutdown does not stop OnStartup, hence the return that follows.
                Shutdown(0);
                return;
            }
        }

        // Auto-reset and named: each Set from a second instance wakes the waiting thread once. A
        // second instance started before this line runs finds no event and gives up quietly in the
        // catch above.
        EventWaitHandle pedirMostrar = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            "Local\\FenriRia.App.Mostrar");
        Thread hiloMostrar = new Thread(() =>
        {
            while (pedirMostrar.WaitOne())
            {
                // This thread is not the UI thread, so the call is queued on the dispatcher.
                // Queued calls run only after OnStartup returns, when Servicios is already built.
                Dispatcher.BeginInvoke(() => Servicios.GetRequiredService<Bandeja>().Mostrar());
            }
        })
        {
            // Background, so the thread blocked in WaitOne never keeps the process alive after
            // shutdown.
            IsBackground = true,
            Name = "FenriRia.Mostrar",
        };
        hiloMostrar.Start();

        IConfiguration configuracion = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        Configuracion cfg = configuracion.GetSection("FenriRia").Get<Configuracion>() ?? new Configuracion();

        ServiceCollection services = new ServiceCollection();
        services.AddSingleton(cfg);
        services.AddSingleton(Preferencias.Cargar(cfg));   // El aspecto del arranque.
        services.AddSingleton<Bandeja>();
        services.AddSingleton<VigilanteConexiones>();
        services.AddSingleton<VigilanteEquipos>();
        services.AddSingleton<VigilanteServidor>();
        services.AddSingleton<ConfiguracionViewModel>();
        services.AddSingleton<HistorialViewModel>();
        services.AddSingleton<MiCuentaViewModel>();
        services.AddSingleton<AlmacenLocal>();
        services.AddSingleton<ClienteAgente>();
        services.AddSingleton<ApiCuentas>();
        services.AddSingleton<Actualizaciones>();
        services.AddSingleton<RustDesk>();
        services.AddSingleton<SesionApp>();
        services.AddSingleton<BovedaEsteEquipo>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<InicioViewModel>();
        services.AddSingleton<LibretaViewModel>();
        // Transient: each resolution gives a fresh login view model, unlike the singletons around
        // it.
        services.AddTransient<LoginViewModel>();
        services.AddSingleton<MainWindow>();
        Servicios = services.BuildServiceProvider();

        MainWindow ventana = Servicios.GetRequiredService<MainWindow>();
        MainWindow = ventana;

        Servicios.GetRequiredService<Bandeja>().Inicializar(ventana);
        Servicios.GetRequiredService<VigilanteConexiones>().Iniciar();
        Servicios.GetRequiredService<VigilanteEquipos>().Iniciar();
        Servicios.GetRequiredService<VigilanteServidor>().Iniciar();

        // Prueba del aviso: a los 3 segundos se lanza una notificación de muestra.
        if (Environment.GetEnvironmentVariable("BRAVATOR_PRUEBA_AVISO") == "1")
        {
            DispatcherTimer prueba = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            prueba.Tick += (_, _) =>
            {
                // Stopped on the first tick, so the sample notification appears only once.
                prueba.Stop();
                Servicios.GetRequiredService<Bandeja>().Notificar("FenriRia", "Caja 1 se encendió y está listo para conectarte.");
            };
            prueba.Start();
        }

        // Con "--bandeja": muestra el icono y la ventana se queda oculta.
        if (e.Args.Contains("--bandeja"))
        {
            Servicios.GetRequiredService<Bandeja>().MostrarIcono();
        }
        else
        {
            ventana.Show();
        }

        // Captura para dejar constancia. Nunca vale en una instalación de uso.
        if (Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA") is { Length: > 0 } captura)
        {
            CapturaDesarrollo.Ejecutar(ventana, captura, Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA_PANTALLA"));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        (Servicios as IDisposable)?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// El visor completo en proceso aparte: lee la sesión por la entrada, abre la
    /// ventana del visor y escribe "conectado" por la salida la primera vez que conecta.
    /// </summary>
    private void AbrirIntercambio()
    {
        try
        {
            using StreamReader entrada = new(Console.OpenStandardInput(), new UTF8Encoding(false));
            // Expects "sesion", "ticket", "ice", "expira", "clave" and "servidor". A missing field
            // ends in NullReferenceException, a wrong type in InvalidOperationException, and bad
            // text in FormatException or JsonException, all caught below. "nombre" alone is
            // optional.
            JsonNode? p = JsonNode.Parse(entrada.ReadToEnd());
            SesionMotorDto sesion = new(
                Guid.Parse(p!["sesion"]!.GetValue<string>()),
                p["ticket"]!.GetValue<string>(),
                JsonDocument.Parse(p["ice"]!.ToJsonString()).RootElement,
                DateTimeOffset.Parse(p["expira"]!.GetValue<string>()));
            byte[] clave = Convert.FromBase64String(p["clave"]!.GetValue<string>());

            VisorMotor visor = new(p["nombre"]?.GetValue<string>() ?? "Equipo", sesion, p["servidor"]!.GetValue<string>(), clave, null);
            // Keeps "conectado" to a single line even if the state goes back and forth.
            bool avisado = false;
            visor.EstadoCambiado += () =>
            {
                if (visor.Conectado && !avisado)
                {
                    avisado = true;
                    Escribir("conectado");
                }
            };

            VentanaMotor.ModoIntercambio = true;
            VentanaMotor.Abrir(visor, true);
        }
        catch (Exception ex) when (ex is FormatException or NullReferenceException
                                                 or InvalidOperationException or JsonException or IOException)
        {
            // One tab-separated line, with line breaks removed from the message, so the reading
            // side can take it line by line.
            Escribir($"error\tNo se pudo abrir el visor en el equipo ({ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ")}).");
            // With explicit shutdown mode and no window open, nothing else would end the process.
            Shutdown(1);
        }
    }

    /// <summary>Escribe una línea en la salida; si la salida ya no está, se calla.</summary>
    internal static void Escribir(string linea)
    {
        try
        {
            Console.Out.WriteLine(linea);
            // Flushed at once so the reading process sees the line without waiting for the buffer
            // to fill.
            Console.Out.Flush();
        }
        catch (IOException)
        {
        }
    }
}
