using Microsoft.Win32;

namespace FenriRia.Cripto;

/// <summary>
/// Lo que el agente y la app tienen que calcular igual en este equipo: el uuid de la máquina con el que el servidor
/// empareja a los dos, el formato de las contraseñas de ayuda y el ID que devuelve el motor.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class EquipoLocal
{
    /// <summary>El MachineGuid de Windows en base64; null si no se puede leer.</summary>
    public static string? Uuid()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") is string g
                ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(g))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Cuatro grupos de cuatro letras y cifras sin caracteres ambiguos, unidos con guion.</summary>
    public static string GenerarContrasena() =>
        string.Join('-', Enumerable.Range(0, 4).Select(_ => new string(Enumerable.Range(0, 4)
            .Select(_ => Caracteres[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Caracteres.Length)]).ToArray())));

    /// <summary>
    /// 56 symbols, without I, O, l, o, 0 or 1.
    /// </summary>
    private const string Caracteres = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    /// <summary>
    /// El ID de la salida de <c>--get-id</c>: la última línea, que debe constar solo de letras y cifras.
    /// </summary>
    public static string? IdDeSalida(int codigo, string salida)
    {
        // The outer Trim drops the trailing newline so the last line is not empty, and the inner
        // one removes a '\r'. Example: "aviso\r\n123456789\r\n" gives "123456789".
        var id = salida.Trim().Split('\n').LastOrDefault()?.Trim();
        return codigo == 0 && !string.IsNullOrEmpty(id) && id.All(char.IsLetterOrDigit) ? id : null;
    }
}
