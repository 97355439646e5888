using System.Diagnostics;
using System.Windows.Threading;
using System.Windows;
using System.Runtime.InteropServices;

namespace FenriRia.App.Servicios;

/// <summary>
/// Detecta cuándo alguien se conecta por RustDesk (host: BravatorRemoto).
/// Mientras haya conexión, oculta la ventana de la app para no estorbar;
/// al terminar, la restaura. Solo actúa si la opción está activa.
/// </summary>
public sealed class VigilanteConexiones : IDisposable
{
    private readonly Bandeja _bandeja;
    private readonly Preferencias _prefs;
    private readonly DispatcherTimer _reloj;
    // Cache: el rol de cada proceso se lee una vez por número de proceso.
    private readonly Dictionary<int, bool> _esAdministrador;
    /// <summary>
    /// Null means this class has nothing hidden. Otherwise it holds the windows it hid, and it
    /// serves both as the "already hidden" flag and as the list to restore.
    /// </summary>
    private List<Window>? _escondidas;
    /// <summary>
    /// Null when no outgoing session is being followed. It is replaced whole, because the record is
    /// immutable.
    /// </summary>
    private Saliente? _saliente;

    // Win32: las ventanas de sesión las crea el Core, no el host. Se buscan por proceso
    // — y con texto, para no contar las ventanas internas que el Core precrea ocultas.
    // IsWindowVisible filtra precisamente esas ventanas internas ocultas del Core.
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint hWnd);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    public VigilanteConexiones(Bandeja bandeja, Preferencias preferencias)
    {
        _bandeja = bandeja;
        _prefs = preferencias;
        // DispatcherTimer ticks on the UI thread. That is why Revisar can touch Application
        // windows directly, and why the two checks never overlap.
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _esAdministrador = new();
    }

    public void Iniciar()
    {
        // Al iniciar una sesión saliente arranca el seguimiento de ESA sesión:
        // el panel vuelve si las ventanas del motor no aparecen y, si aparecen,
        // al cerrarse todas.
        _bandeja.SesionSalienteIniciada += () => _saliente = new(
            DateTime.UtcNow, ContarVentanasMotor(), Vista: false);

        _reloj.Tick += (_, _) =>
        {
            Revisar();
            RevisarSaliente();
        };
        _reloj.Start();
    }

    /// <summary>La vigía de la sesión saliente iniciada desde el panel (
    /// <see cref="_saliente"/>). Las ventanas de sesión las crea el Core vecino —
    /// distinto PID que este host. Se abandona si no aparecen en 90 s
    /// o si el propio usuario vuelve antes al panel.</summary>
    private void RevisarSaliente()
    {
        if (_saliente is not { } sal) return; // sin sesión iniciada desde el panel
        if (!_bandeja.Escondida) { _saliente = null; return; } // el usuario volvió solo

        // Only a count above Base means the new session is up. Equal or lower means it hasn't
        // appeared yet, or has closed again.
        if (ContarVentanasMotor() > sal.Base) // la sesión salió al frente: ya no estorba
        {
            if (!sal.Vista) _saliente = sal with { Vista = true };
        }
        else if (sal.Vista // la sesión salió y se cerró: el panel vuelve
            || DateTime.UtcNow - sal.Inicio > TimeSpan.FromSeconds(90)) // nunca salió
        {
            _saliente = null;
            _bandeja.Mostrar();
        }
    }

    /// <summary>Ventanas visibles con título, de nuestros Bravator o de RustDesk vanilla.
    /// Con título porque el Core precrea ventanas internas ocultas y vacías.</summary>
    private static int ContarVentanasMotor()
    {
        var pids = new[] { "BravatorRemoto", "rustdesk" }
            .SelectMany(n => Process.GetProcessesByName(n))
            .Select(p => { using (p) return (uint)p.Id; })
            .ToHashSet();
        // With neither process running, window enumeration is skipped.
        if (pids.Count == 0) return 0;

        var n = 0;
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && GetWindowThreadProcessId(h, out var pid) != 0 &&
                pids.Contains(pid) && GetWindowTextLength(h) > 0)
                n++;
            // Returning true keeps EnumWindows going over every top-level window.
            return true;
        }, System.IntPtr.Zero);
        return n;
    }

    /// <summary>
    /// Hay una conexión entrante o alguna ventana de sesión del motor abierta.
    /// </summary>
    public bool HayConexionAbierta() => HayConexionEntrante() || ContarVentanasMotor() > 0;

    private void Revisar()
    {
        var conectado = HayConexionEntrante();

        // The null check makes hiding happen once per connection, not on every 2 s tick while it
        // lasts.
        if (conectado && _escondidas is null && _prefs.OcultarAlRecibirConexion)
        {
            var visibles = Application.Current.Windows.Cast<Window>()
                .Where(w => w.IsVisible && w.WindowState != WindowState.Minimized)
                .ToList();
            // Nothing is stored when no window is visible, so the check repeats on the next tick.
            if (visibles.Count == 0) return;

            _escondidas = visibles;
            // El icono de la bandeja queda como vía para volver mientras está oculta.
            _bandeja.MostrarIcono();

            // De atrás hacia delante.
            foreach (var w in visibles.AsEnumerable().Reverse())
                w.Hide();
        }
        else if (!conectado && _escondidas is { } oculta)
        {
            _escondidas = null;
            // Las ventanas cerradas mientras estaban ocultas no se reabren.
            foreach (var w in oculta.Where(w => w.IsLoaded))
            {
                // The main window comes back through the tray's Mostrar, the same path
                // RevisarSaliente uses, instead of a plain Show.
                if (ReferenceEquals(w, Application.Current.MainWindow))
                {
                    _bandeja.Mostrar();
                }
                else
                {
                    w.Show();
                }
            }
        }
    }

    /// <summary>
    /// RustDesk/Bravator Core lanza un subproceso <c>--cm</c> (administrador de
    /// conexiones) por cada conexión ENTRANTE aceptada. El proceso en segundo
    /// plano del cliente nunca se lanza con <c>--cm</c>, así que su mera
    /// presencia NO indica conexión entrante. Leemos la línea de comandos de
    /// cada proceso y miramos si contiene el flag --cm; los procesos que ya
    /// no existen se quitan de la cache.
    /// </summary>
    private bool HayConexionEntrante()
    {
        var procesos = new[] { "BravatorRemoto", "rustdesk" }
            .SelectMany(n => Process.GetProcessesByName(n))
            .ToArray();

        var vivos = procesos.Select(p => p.Id).ToHashSet();
        // The keys are copied with ToList first, because removing entries while enumerating the
        // dictionary's Keys throws.
        foreach (var pid in _esAdministrador.Keys.Where(k => !vivos.Contains(k)).ToList())
            _esAdministrador.Remove(pid);

        foreach (var p in procesos)
            using (p)
                if (!_esAdministrador.ContainsKey(p.Id))
                    _esAdministrador[p.Id] = EsAdministradorConexiones(p.Id);

        // An empty cache, with no processes, gives false.
        return _esAdministrador.Values.Any(v => v);
    }

    private static bool EsAdministradorConexiones(int pid)
    {
        // WMI consultado por NÚMERO de proceso (una consulta por proceso).
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            foreach (var o in s.Get())
                using (o)
                    if (o["CommandLine"] is string cl && cl.Contains("--cm", StringComparison.OrdinalIgnoreCase))
                        return true;
        }
        catch (System.Management.ManagementException)
        {
            // El proceso acabó entre la enumeración y la consulta: no es administrador.
        }
        catch (UnauthorizedAccessException)
        {
            // Sin permisos para leer la línea de comandos: lo tratamos
            // como "no es administrador" para no ocultar la ventana por error.
        }
        return false;
    }

    /// <summary>
    /// Only the timer stops; windows hidden at that moment are not restored here.
    /// </summary>
    public void Dispose() => _reloj.Stop();

    /// <summary>Sesión iniciada desde el panel y en curso:
    /// <see cref="Base"/> son las ventanas visibles del motor antes de solicitarla, y
    /// <see cref="Vista"/> que la sesión llegó a aparecer.</summary>
    private sealed record Saliente(DateTime Inicio, int Base, bool Vista);
}
