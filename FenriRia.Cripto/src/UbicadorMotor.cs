using Microsoft.Win32;

namespace FenriRia.Cripto;

/// <summary>
/// Localiza el motor RustDesk/BravatorRemoto instalado.
///
/// Orden de búsqueda:
///   1. Ruta manual que mande el usuario.
///   2. El servicio instalado — así funciona tenga el nombre que tenga en cada PC.
///   3. Rutas conocidas.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class UbicadorMotor
{
    public record Motor(string Ruta, string Nombre);

    /// <summary>Busca el motor instalado. <c>null</c> si no hay; que el llamador lo diga.</summary>
    public static Motor? Buscar(string? rutaManual = null)
    {
        if (!string.IsNullOrWhiteSpace(rutaManual) && File.Exists(rutaManual))
            return new Motor(rutaManual, Path.GetFileName(Path.GetDirectoryName(rutaManual)) ?? "RustDesk");

        // Primero el servicio instalado: es lo que de verdad corre en esta
        // máquina y no depende de adivinar dónde se puso.
        string? porServicio = RutaDelServicio("BravatorRemoto");
        // A service is accepted only if its ImagePath leads to a file that exists.
        if (porServicio is not null) return new Motor(porServicio, "BravatorRemoto");

        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (string directo in new[]
        {
            Path.Combine(pf, "BravatorRemoto", "BravatorRemoto.exe"),
            Path.Combine(pf, "BravatorRemoto", "rustdesk.exe"),
        })
        {
            if (File.Exists(directo)) return new Motor(directo, "BravatorRemoto");
        }

        // Hay instalación pero sin el servicio que le toca: no es sano tirar
        // de RustDesk encima de algo a medio instalar, así que se planta.
        if (ExisteServicio("BravatorRemoto") || Directory.Exists(Path.Combine(pf, "BravatorRemoto")))
            return null;

        // RustDesk is only tried when there is no BravatorRemoto service and no BravatorRemoto
        // folder.
        string? porServicioRustDesk = RutaDelServicio("RustDesk");
        if (porServicioRustDesk is not null) return new Motor(porServicioRustDesk, "RustDesk");

        string fallback = Path.Combine(pf, "RustDesk", "rustdesk.exe");
        return File.Exists(fallback) ? new Motor(fallback, "RustDesk") : null;
    }

    /// <summary>
    /// A registry read that fails counts as "no service", so the search goes on instead of
    /// throwing.
    /// </summary>
    static bool ExisteServicio(string servicio)
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + servicio);
            return k is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    static string? RutaDelServicio(string servicio)
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + servicio);
            string? imagePath = k?.GetValue("ImagePath") as string;
            if (string.IsNullOrEmpty(imagePath)) return null;

            // La ruta va entre comillas y le siguen los argumentos.
            string exe = Environment.ExpandEnvironmentVariables(imagePath.Trim());
            // "\"C:\\A B\\x.exe\" --run" gives C:\A B\x.exe. With no closing quote, the length is
            // 0 and the check below fails. An unquoted path is cut at the first space.
            string ruta = exe.StartsWith('"')
                ? exe.Substring(1, Math.Max(1, exe.IndexOf('"', 1)) - 1)
                : exe.Split(' ')[0];
            return File.Exists(ruta) ? ruta : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
