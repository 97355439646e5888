/*
 * Verifies signed update metadata for three separate channels: desktop, Android and mobile. For
 * each channel, a message is built from a fixed prefix, the version, the file name and the
 * uppercased SHA-256 hex, joined by pipes. That message's UTF-8 bytes are checked against a DER
 * ECDSA signature using the embedded public key. Leer parses version text such as 2.0, and returns
 * null when the text can't be parsed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FenriRia.Cripto;

/// <summary>
/// Verificación de las actualizaciones.
///
/// Mensaje firmado: <c>fenriria/version/v1|versión|archivo|SHA256MAYÚSCULAS</c>,
/// firma ECDSA P-256 (DER) y llave pública en DER estándar codificada en base64.
/// </summary>
public static class Versiones
{
    public const string LlavePublica = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpsyyfxJHlLhiqS9e1roB7y0Mm9hWzsi+M8GagnP3E0T8unBU/KZsEDqpkV8sGaAWHiGY7jhOuIru+vexjWNBAw==";

    /// <summary>
    /// The hash is uppercased, so a lowercase and an uppercase digest produce the same signed
    /// message; version and file name are used exactly as given.
    /// </summary>
    public static string Mensaje(string version, string archivo, string sha256) =>
        $"fenriria/version/v1|{version}|{archivo}|{sha256.ToUpperInvariant()}";

    public static bool Verificar(string version, string archivo, string sha256, byte[] firma, string llavePublica = LlavePublica)
    {
        // Null, empty or over-128-byte signatures are rejected before any crypto work; for
        // example, a DER signature on P-256 is at most 72 bytes.
        if (firma is null || firma.Length is 0 or > 128) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // Invalid base64 throws FormatException, which is not caught here, so a malformed key
            // string reaches the caller instead of returning false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llavePublica), out _);
            // SHA-256 is computed over the message inside VerifyData; the signature must be a DER
            // sequence, not raw r||s bytes.
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(Mensaje(version, archivo, sha256)),
                firma,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// La versión de la APK de Android, firmada aparte con su propio prefijo.
    /// </summary>
    public static string MensajeAndroid(string version, string archivo, string sha256) =>
        $"fenriria/android/v1|{version}|{archivo}|{sha256.ToUpperInvariant()}";

    /// <summary>
    /// The checks match Verificar, but the android prefix makes a desktop signature over the same
    /// fields fail here.
    /// </summary>
    public static bool VerificarAndroid(string version, string archivo, string sha256, byte[] firma, string llavePublica = LlavePublica)
    {
        if (firma is null || firma.Length is 0 or > 128) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llavePublica), out _);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(MensajeAndroid(version, archivo, sha256)),
                firma,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Otro prefijo: una firma de android/ no vale aquí.</summary>
    public static string MensajeMovil(string version, string archivo, string sha256) =>
        $"fenriria/movil/v1|{version}|{archivo}|{sha256.ToUpperInvariant()}";

    /// <summary>
    /// The mobile prefix is a third one, so no signature is valid on more than one channel, even
    /// though all three use the same key.
    /// </summary>
    public static bool VerificarMovil(string version, string archivo, string sha256, byte[] firma, string llavePublica = LlavePublica)
    {
        if (firma is null || firma.Length is 0 or > 128) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llavePublica), out _);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(MensajeMovil(version, archivo, sha256)),
                firma,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Versión de un texto tipo <c>2.0</c>; <c>null</c> si no se puede leer.
    /// </summary>
    public static Version? Leer(string texto) =>
        Version.TryParse(texto, out Version? v) ? v : null;
}
