using System.Runtime.InteropServices;
using Windows.Security.Credentials.UI;

namespace FenriRia.App.Servicios;

/// <summary>
/// Dice si la cuenta de Windows esta protegida: Windows Hello configurado
/// (huella, cara o PIN de Hello) o una contraseña que no esta en blanco.
/// </summary>
public static class VerificacionWindows
{
    /// <summary>
    /// Resultado de <see cref="CuentaProtegida"/>, cacheado: el indicador no cambia
    /// mientras la app corre.
    /// </summary>
    private static bool? _protegida;

    /// <summary>
    /// Protected means Hello is available or the password is not blank. The first answer is kept.
    /// </summary>
    public static async Task<bool> CuentaProtegida()
    {
        if (_protegida is { } ya) return ya;
        // When Hello is available, LogonUser is never tried.
        var valio = await HelloConfigurado() || !TieneContrasenaVacia();
        _protegida = valio;
        return valio;
    }

    private static async Task<bool> HelloConfigurado()
    {
        // UserConsentVerifier exists only from Windows 10.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10)) return false;
        try
        {
            return await UserConsentVerifier.CheckAvailabilityAsync()
                   == UserConsentVerifierAvailability.Available;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
                                      or TypeLoadException or NotSupportedException)
        {
            // These errors mean the API is not usable here, so Hello is treated as not configured.
            return false;
        }
    }

    /// <summary>
    /// Con una cuenta sin contraseña, LogonUser con "" funciona, o falla con 1327
    /// (la contraseña en blanco no se admite para este tipo de inicio de sesion).
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string usuario, string? dominio, string contrasena,
        int tipo, int proveedor, out nint token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    // LOGON32_LOGON_NETWORK y el proveedor por defecto: la prueba de si
    // SIRVE ESA contraseña, sin abrir una sesión.
    private const int LogonRed = 3;
    private const int ProveedorWindows = 0;
    private const int ErrorRestriccionCuenta = 1327;

    private static bool TieneContrasenaVacia()
    {
        // If the logon succeeds with "", the account's password is blank.
        if (LogonUser(Environment.UserName, Environment.UserDomainName, "", LogonRed,
                ProveedorWindows, out var token))
        {
            // The token from a successful logon must be released.
            CloseHandle(token);
            return true;
        }
        // Any other error, such as a wrong password, means a real password exists.
        return Marshal.GetLastWin32Error() == ErrorRestriccionCuenta;
    }
}
