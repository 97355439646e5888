using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenriRia.Motor;

/// <summary>
/// Motor de FenriRia.
/// Es el mismo ejecutable en dos cuerpos: el servicio de Windows (corre en la sesión 0, sin
/// pantalla ni ratón) y los agentes por usuario que el servicio lanza dentro de cada escritorio
/// iniciado (copia en %ALLUSERSPROFILE%\FenriRia\motor\). Cada sesión de conexión manda
/// en el agente de su usuario y el agente le devuelve fotos de la pantalla y la voz a través
/// del propio servicio;
/// si la sesión 0 pide capturar, <see cref="CapturaInvisible"/> hace la foto en su lugar. El
/// servicio conoce además el escritorio seguro (UAC, Ctrl+Alt+Supr), que ningún agente ve.
/// </summary>
class Program
{
    /// <summary>
    /// Per Monitor V2: el motor ve las coordenadas reales de la pantalla, no la abstracción
    /// lógica de 96 ppp. Sin eso el cursor erra el blanco.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr contexto);

    /// <summary>
    /// The helper flags return before the log header, the mutex and LocalSystem setup, so they can
    /// run as the signed-in user. "captura" and "desktop-volatil" return after their own loop, and
    /// any other argument runs Motor.Consumir.
    /// </summary>
    static async Task Main(string[] args)
    {
        // operaciones puntuales sin LocalSystem (corren en la sesión del usuario):
        // pregunta la carpeta de un punto en la pantalla
        if (args.Length > 0 && (args[0] == "--carpeta-en" || args[0] == "--carpeta-activa"
            || args[0] == "--portapapeles-archivos"))
        {
            SetProcessDpiAwarenessContext(new IntPtr(-4)); // Per-monitor: los puntos llegan en píxeles reales de la pantalla.
            (int, int)? enPunto = args[0] == "--carpeta-en" && args.Length > 2
                && int.TryParse(args[1], out int x) && int.TryParse(args[2], out int y)
                ? (x, y) : null;
            // A dedicated STA thread, because Windows Forms clipboard access needs a
            // single-threaded apartment. Join keeps Main from returning before the answer is
            // printed.
            var hilo = new Thread(() =>
            {
                try
                {
                    // "--carpeta-en" without two integer arguments leaves enPunto null and falls
                    // through to ResolverActiva.
                    string? r = enPunto.HasValue
                        ? CarpetaEnPunto.Resolver(enPunto.Value.Item1, enPunto.Value.Item2)
                        : args[0] == "--portapapeles-archivos"
                        ? CarpetaEnPunto.ResolverPortapapeles()
                        : CarpetaEnPunto.ResolverActiva();
                    // The result goes to stdout with no newline. A null result and any exception
                    // both print nothing, so the caller reads an empty answer.
                    Console.Write(r ?? "");
                }
                catch { }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            hilo.Join();
            return;
        }
        Registro.Escribir($"=== Motor {Version.Actual} arrancado con «{string.Join(" ", args)}» (proceso {Environment.ProcessId}) ===");
        // This handler only logs; it does not keep the process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registro.Escribir("Error fatal (el motor se cierra): " + e.ExceptionObject?.ToString());
        // proceso duplicado del motor de captura: sale callado
        bool modoCaptura = args.Length > 0 && args[0] == "captura";
        Mutex? unico = null;
        if (modoCaptura)
        {
            // The mutex is owned from creation. The Local\ prefix keeps the name within this
            // session, so a second "captura" process in the same session exits here, and each
            // signed-in session keeps its own.
            unico = new Mutex(true, @"Local\FenriRiaMotorCaptura", out bool nuevo);
            if (!nuevo)
            {
                Registro.Escribir("Ya hay un motor de captura corriendo en este escritorio; este proceso sale.");
                return;
            }
        }
        CapturaInvisible.Iniciar();
        // The thread starts unless PromesaEnEquipo is already consumed or
        // HKLM\Software\FenriRia\TrabajarSinMi is an integer 0. A string "0" does not count. It
        // runs in the background so it never holds the process open, and its exceptions are
        // swallowed.
        if (!PromesaEnEquipo.Consumida()
            && !(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\FenriRia")
                ?.GetValue("TrabajarSinMi") is int trabajarSinMi && trabajarSinMi == 0))
        {
            new Thread(() => { try { PromesaEnEquipo.Correr(); } catch (Exception) { } })
                { IsBackground = true, Name = "rd-promesa" }.Start();
        }
        try
        {
            // Conciliar runs before the mode branches, so all three modes pass through it. It sits
            // inside the try, so a throw still reaches the finally.
            SeguridadInstalacion.Conciliar();
            // Per-monitor DPI para coordenadas nativas del panel.
            SetProcessDpiAwarenessContext(new IntPtr(-4));
            // sub-procesos de captura (el servicio se los lanza a sí mismo por sesión)
            if (args.Length > 0 && args[0] == "captura")
            {
                MotorDeCaptura.Correr();
                return;
            }
            if (args.Length > 0 && args[0] == "desktop-volatil")
            {
                EscritorioVolatilWindows.Correr();
                return;
            }
            await Motor.Consumir();
        }
        finally
        {
            // This also runs when the capture and volatile desktop modes return.
            LanzadorAgente.CerrarTodo();
            // Keeps the capture mutex alive, and so owned, until the process ends.
            GC.KeepAlive(unico);
            Registro.Escribir($"=== Motor {Version.Actual} cerrado (pid {Environment.ProcessId}) ===");
        }
    }
}

/// <summary>
/// Bitácora del servicio en ProgramData: único diagnóstico
/// desde que el motor corre como servicio.
/// </summary>
internal static partial class Registro
{
    /// <summary>
    /// The ACL is protected, so inheritance is cut and inherited rules are not copied. It leaves
    /// only SYSTEM and Administrators with full control, passed down to subfolders and files. An
    /// existing folder has its ACL replaced.
    /// </summary>
    private static void AsegurarCarpeta()
    {
        var seguridad = new DirectorySecurity();
        seguridad.SetAccessRuleProtection(true, false);
        var sids = new[]
        {
            WellKnownSidType.LocalSystemSid,
            WellKnownSidType.BuiltinAdministratorsSid
        };
        foreach (var sid in sids)
        {
            seguridad.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        var carpeta = new DirectoryInfo(Path.GetDirectoryName(Ruta)!);
        try
        {
            // If the permissions can't be applied, the folder is still created with default
            // permissions.
            if (!carpeta.Exists) carpeta.Create(seguridad);
            else carpeta.SetAccessControl(seguridad);
        }
        catch (Exception exSeg) when (exSeg is UnauthorizedAccessException ||
            exSeg is InvalidOperationException || exSeg is PlatformNotSupportedException)
        {
            // si no se pueden poner los permisos, el log no debe tumbar el motor
            Directory.CreateDirectory(carpeta.FullName);
        }
        // These names are deleted from Base, not from the motor subfolder that Ruta writes to. A
        // missing file is not an error for File.Delete.
        foreach (var nombre in new[] { "motor.log", "motor.1.log" })
        {
            try { File.Delete(Path.Combine(Base, nombre)); }
            catch (Exception exDel) when (exDel is IOException || exDel is UnauthorizedAccessException) { }
        }
    }

    private static readonly string Base = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenriRia");
    private static readonly string Ruta = Path.Combine(Base, "motor", "motor.log");
    private static readonly object Candado = new();
    private static bool _carpetaLista;
}
