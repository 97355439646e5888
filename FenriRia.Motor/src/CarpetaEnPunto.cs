using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FenriRia.Motor;

/// <summary>
/// Qué carpeta muestra una ventana del Explorador: la que está en un punto de la pantalla o la activa, y los
/// archivos copiados en el portapapeles. En la sesión del usuario se resuelve aquí mismo; desde el servicio (sesión 0)
/// se lanza este mismo ejecutable como ese usuario en el escritorio de la consola y se lee lo que imprime.
/// </summary>
public static class CarpetaEnPunto
{
    /// <summary>La carpeta de la ventana del Explorador en ese punto (la del escritorio, sobre el escritorio).</summary>
    public static string? Resolver(int x, int y) => CarpetaDe(GetAncestor(WindowFromPoint(new PUNTO { X = x, Y = y }), GA_ROOT));

    /// <summary>La carpeta de la ventana en primer plano.</summary>
    public static string? ResolverActiva() => CarpetaDe(GetForegroundWindow());

    /// <summary>Los archivos copiados en el portapapeles, una ruta por línea.</summary>
    public static string? ResolverPortapapeles()
    {
        var archivos = System.Windows.Forms.Clipboard.GetFileDropList();
        return archivos.Count == 0 ? null : string.Join("\n", archivos.Cast<string>());
    }

    static string? CarpetaDe(nint ventana) => FenriRia.Cripto.VentanaExplorador.Carpeta(ventana);

    /// <summary>Desde el servicio: la carpeta en ese punto, preguntada en la sesión del usuario del token.</summary>
    public static string? Preguntar(SafeAccessTokenHandle token, int x, int y) => Preguntar(token, $"--carpeta-en {x} {y}");

    /// <summary>Desde el servicio: la carpeta de la ventana activa del usuario del token.</summary>
    public static string? PreguntarActiva(SafeAccessTokenHandle token) => Preguntar(token, "--carpeta-activa");

    static string? Preguntar(SafeAccessTokenHandle token, string argumentos)
    {
        nint proceso = Lanzar(token.DangerousGetHandle(), argumentos, out var salida);
        using (salida)
        {
            try
            {
                var leer = salida.ReadToEndAsync();
                if (!leer.Wait(TimeSpan.FromSeconds(5)))
                {
                    TerminateProcess(proceso, 1);
                    return null;
                }
                return leer.Result.Length > 0 ? leer.Result : null;
            }
            finally { CloseHandle(proceso); }
        }
    }

    /// <summary>
    /// Lanza este ejecutable con <paramref name="argumento"/> en la sesión de la consola y entrega cada línea que
    /// imprime a <paramref name="alLinea"/>. Devuelve el handle del proceso, o 0 si nadie tiene sesión iniciada.
    /// </summary>
    public static nint LanzarLargo(string argumento, Action<string> alLinea,
        object? reservado1 = null, object? reservado2 = null, object? reservado3 = null)
    {
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token)) return 0;
        try
        {
            nint proceso = Lanzar(token, argumento, out var salida);
            new Thread(() =>
            {
                using (salida)
                {
                    try
                    {
                        while (salida.ReadLine() is { } linea) alLinea(linea);
                    }
                    catch (IOException) { }
                }
            }) { IsBackground = true, Name = "carpeta-" + argumento.TrimStart('-') }.Start();
            return proceso;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Termina un proceso lanzado con <see cref="LanzarLargo"/> (0: nada que hacer).</summary>
    public static void Terminar(nint proceso)
    {
        if (proceso == 0) return;
        TerminateProcess(proceso, 0);
        CloseHandle(proceso);
    }

    /// <summary>Este mismo ejecutable como el usuario del token, en winsta0\default, con la salida por una tubería.</summary>
    static nint Lanzar(nint token, string argumentos, out StreamReader salida)
    {
        string exe = Environment.ProcessPath!;
        var tubo = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        nint entorno = 0;
        try
        {
            CreateEnvironmentBlock(out entorno, token, false);
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
                dwFlags = STARTF_USESTDHANDLES,
                hStdOutput = tubo.ClientSafePipeHandle.DangerousGetHandle(),
            };
            // Sin consola (DETACHED_PROCESS), la salida del proceso hijo va en UTF-8.
            if (!CreateProcessAsUser(token, exe, $"\"{exe}\" {argumentos}", 0, 0, true,
                    CREATE_UNICODE_ENVIRONMENT | DETACHED_PROCESS, entorno, Path.GetDirectoryName(exe)!, ref si, out var pi))
                throw new Win32Exception();
            CloseHandle(pi.hThread);
            tubo.DisposeLocalCopyOfClientHandle();
            salida = new StreamReader(tubo, Encoding.UTF8);
            return pi.hProcess;
        }
        catch
        {
            tubo.Dispose();
            throw;
        }
        finally { if (entorno != 0) DestroyEnvironmentBlock(entorno); }
    }

    const uint GA_ROOT = 2, STARTF_USESTDHANDLES = 0x100, CREATE_UNICODE_ENVIRONMENT = 0x400, DETACHED_PROCESS = 0x8;

    struct PUNTO { public int X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("user32.dll")] static extern nint WindowFromPoint(PUNTO punto);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint ventana, uint bandera);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint sesion, out nint token);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out nint entorno, nint token, bool heredar);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool DestroyEnvironmentBlock(nint entorno);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(nint token, string aplicacion, string lineaComando, nint atribProceso, nint atribHilo,
        bool heredarHandles, uint banderas, nint entorno, string carpeta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(nint proceso, uint codigo);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);
}
