using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FenriRia.Motor;

/// <summary>
/// Comandos del menú contextual del cliente: reiniciar el equipo, cerrar la sesión del usuario
/// actual, y entregar los datos del equipo del panel de información (sistema operativo, CPU,
/// memoria, red, uptime, monitores). Corre en la sesión 0 como SYSTEM.
/// </summary>
public static class Acciones
{
    /// <summary>
    /// Sesión del escritorio visible (<c>console</c>), la que el motor captura: "Cerrar la sesión
    /// del usuario" afecta siempre lo que se está viendo.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// With esperar false, the call returns without waiting for the logoff to finish.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr servidor, uint sesion, bool esperar);

    /// <summary>WTSQuerySessionInformation/WTSUserName: nombre del usuario de la sesión activa.</summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr servidor, uint sesion, int clase, out IntPtr datos, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr p);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool InitiateSystemShutdownEx(string? equipo, string? mensaje, uint segundos, bool forzar, bool reiniciar, uint razon);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr proceso, uint acceso, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? sistema, string nombre, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool quitarTodos, ref TOKEN_PRIVILEGES nuevo, uint largo, IntPtr previo, IntPtr largoPrevio);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>Cierra la sesión actualmente visible en pantalla (la misma que captura el motor).</summary>
    public static bool CerrarSesion() =>
        WTSLogoffSession(IntPtr.Zero, WTSGetActiveConsoleSessionId(), false);

    /// <summary>Reinicio inmediato pedido por el operador desde el motor SYSTEM.</summary>
    public static bool Reiniciar()
    {
        // SeShutdownPrivilege must be enabled in the token, not just held. If enabling fails,
        // InitiateSystemShutdownEx returns false.
        HabilitarPrivilegio("SeShutdownPrivilege");
        // A timeout of 0 with forzar true closes applications at once, so unsaved work is lost.
        // 0x80000000 is the planned flag of the shutdown reason.
        return InitiateSystemShutdownEx(null, "Reinicio pedido desde FenriRia.", 0, true, true, 0x80000000);
    }

    /// <summary>Datos del equipo para el panel de información, con la lista de monitores que se le pasa.</summary>
    public static object Info(IReadOnlyList<Monitor> monitores)
    {
        // ProductName hay equipos donde se quedó en "Windows 10" aunque el número de
        // compilación ya es de 11. El build es la única verdad fiable.
        int build = int.TryParse(LeerRegistro(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"), out var b)
            ? b : Environment.OSVersion.Version.Build;
        string edicion = LeerRegistro(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
        // Build 22000 is the first Windows 11 build. For example, "Windows 10 Pro" on build 22631
        // becomes "Windows 11 Pro".
        if (build >= 22000)
            edicion = edicion.Replace("Windows 10", "Windows 11");
        // DisplayVersion is preferred, and older builds have only ReleaseId. If neither exists,
        // the version is left out of the text.
        string? version = LeerRegistro(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
            ?? LeerRegistro(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
        // dwLength must hold the struct size or the call fails. Its result is not checked, so on
        // failure the fields stay zero and show "0.0 GB (0 % en uso)".
        var estado = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref estado);
        // Only IPv4 addresses of interfaces that are up and not loopback are listed. The array is
        // empty if there are none.
        string[] red = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily
                == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .ToArray();
        // TickCount64 counts milliseconds since boot. For example, 93,784,000 ms prints as "1 d 2
        // h 3 min".
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        return new
        {
            t = "info",
            equipo = Environment.MachineName,
            usuario = Usuario(),
            windows = $"{edicion}{(version == null ? "" : " " + version)} (compilación {build})",
            procesador = LeerRegistro(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim()
                ?? $"{Environment.ProcessorCount} núcleos",
            nucleos = Environment.ProcessorCount,
            memoria = $"{estado.ullTotalPhys / 1024.0 / 1024 / 1024:0.0} GB ({estado.dwMemoryLoad} % en uso)",
            ips = red,
            encendido = $"{(int)uptime.TotalDays} d {uptime.Hours} h {uptime.Minutes} min",
            monitores = monitores.Select(m => $"{m.Numero}: {m.Ancho}×{m.Alto}{(m.Principal ? " (principal)" : "")}").ToArray()
        };
    }

    /// <summary>Nombre del usuario de la sesión visible (la misma que <see cref="CerrarSesion"/>
    /// manda cerrar) — null si no se pudo leer o no hay nadie.</summary>
    private static string? Usuario()
    {
        // WTSGetActiveConsoleSessionId + WTSQuerySessionInformation/WTSUserName: la consola,
        // no una RDP sobrante
        if (!WTSQuerySessionInformation(IntPtr.Zero, WTSGetActiveConsoleSessionId(), /*WTSUserName*/5,
            out var datos, out _))
        {
            return null;
        }
        try
        {
            string? titular = Marshal.PtrToStringUni(datos);
            // An empty name, as in a session with nobody signed in, is reported as null.
            return titular is { Length: > 0 } ? titular : null;
        }
        finally
        {
            // The buffer was allocated by WTS and must go back through WTSFreeMemory.
            WTSFreeMemory(datos);
        }
    }

    private static void HabilitarPrivilegio(string nombre)
    {
        const uint AdjustPrivileges = 0x20, Query = 0x8, Habilitado = 0x2;
        if (!OpenProcessToken(GetCurrentProcess(), AdjustPrivileges | Query, out IntPtr token))
            return;
        try
        {
            if (!LookupPrivilegeValue(null, nombre, out long luid))
                return;
            TOKEN_PRIVILEGES priv = new() { PrivilegeCount = 1, Luid = luid, Attributes = Habilitado };
            AdjustTokenPrivileges(token, false, ref priv, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Valor de HKLM como texto, o null si no existe.</summary>
    internal static string? LeerRegistro(string ruta, string valor)
    {
        using var clave = Registry.LocalMachine.OpenSubKey(ruta);
        return clave?.GetValue(valor)?.ToString();
    }

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>RAM del equipo.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX estado);

    /// <summary>
    /// The field order and widths follow the native MEMORYSTATUSEX, since dwLength is checked
    /// against its size.
    /// </summary>
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Holds exactly one privilege entry, matching PrivilegeCount = 1. Packed to 4 as the native
    /// LUID is, so Luid sits at offset 4 and Attributes at 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }
}
