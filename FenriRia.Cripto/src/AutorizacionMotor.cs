using System.Security.Cryptography;
using System.Text;

namespace FenriRia.Cripto;

/// <summary>
/// Autorización del cifrado del video en el encuentro directo del motor: ninguna contraseña viaja, ni siquiera
/// cifrada. Agente y visor prueban con HMAC que cada uno conoce la contraseña y que miran la MISMA huella:
/// si el relevo les puso la suya, las huellas difieren y nadie prueba nada. Todo se liga con el id de la sesión.
/// </summary>
public static class AutorizacionMotor
{
    /// <summary>
    /// The PBKDF2 iteration count is part of the derived key, so both sides must use the same
    /// value.
    /// </summary>
    public const int Repeticiones = 200_000;
    const string InfoClave = "bravator-motor/v1|";

    public static byte[] Clave(string contrasena, string rustDeskId) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(contrasena), Encoding.UTF8.GetBytes(InfoClave + rustDeskId), Repeticiones, HashAlgorithmName.SHA256, 32);

    // La huella tal y como se muestra, sin el aviso del algoritmo: son el mismo valor aunque uno reciba el SDP
    // cortado y el otro lo lea por la API, y así cada lado ata la prueba a la huella que realmente ve.
    public static string Huella(string huellaSdp)
    {
        string t = huellaSdp.Trim();
        int i = t.IndexOf(' ');
        // Keeps only the text after the first space, trimmed and upper-cased. "sha-256 ab:cd"
        // becomes "AB:CD", and a value with no space is kept whole.
        return (i >= 0 ? t[(i + 1)..] : t).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The side label makes the viewer and agent proofs differ, so one cannot be sent back as the
    /// other.
    /// </summary>
    static byte[] Hmac(byte[] clave, string lado, string sesion, string huellaVisor, string huellaEquipo) =>
        HMACSHA256.HashData(clave, Encoding.UTF8.GetBytes($"bravator-motor/{lado}|{sesion}|{Huella(huellaVisor)}|{Huella(huellaEquipo)}"));

    public static byte[] PruebaVisor(byte[] clave, string sesion, string huellaVisor, string huellaEquipo) => Hmac(clave, "visor", sesion, huellaVisor, huellaEquipo);

    public static byte[] PruebaEquipo(byte[] clave, string sesion, string huellaVisor, string huellaEquipo) => Hmac(clave, "equipo", sesion, huellaVisor, huellaEquipo);

    // Qué contraseña nuestra abre la del visor: solo la que su prueba explica, y su respuesta, para probársela a él.
    public static (byte[] Clave, string Nombre)? Verificar(IEnumerable<(string Nombre, string Valor)> contrasenas, string rustDeskId, string sesion, string huellaVisor, string huellaEquipo, byte[] pruebaVisor)
    {
        foreach (var (nombre, valor) in contrasenas)
        {
            // Empty or null stored passwords are skipped rather than tried.
            if (string.IsNullOrEmpty(valor)) continue;
            byte[] clave = Clave(valor, rustDeskId);
            try
            {
                if (CryptographicOperations.FixedTimeEquals(PruebaVisor(clave, sesion, huellaVisor, huellaEquipo), pruebaVisor))
                    return (PruebaEquipo(clave, sesion, huellaVisor, huellaEquipo), nombre);
            }
            finally { CryptographicOperations.ZeroMemory(clave); }
        }
        return null;
    }
}
