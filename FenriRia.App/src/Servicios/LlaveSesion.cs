using System.Security.Cryptography;
using System.Text;

namespace FenriRia.App.Servicios;

/// <summary>
/// La llave de firma de la sesión de este equipo.
///
/// Se guarda en el almacén de llaves de Windows (CNG): el TPM del equipo cuando existe, el
/// proveedor de software cuando no, y con la exportación desactivada. El esquema de firma es
/// ECDSA P-256 con la firma en crudo r‖s.
/// </summary>
public static class LlaveSesion
{
    /// <summary>
    /// One fixed name in both providers. Crear, Abrir and Borrar all find the key by it.
    /// </summary>
    private const string Nombre = "FenriRia-SesionGuardada";

    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");
    private static readonly CngProvider Software = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    /// <summary>Llave nueva; la anterior queda borrada. Devuelve si la guardó el TPM o el software.</summary>
    public static (ECDsa Llave, bool EnTpm) Crear()
    {
        // Both providers are cleared first. Abrir checks the TPM first, so an old TPM key would
        // otherwise shadow a new software key.
        Borrar();
        foreach (var (proveedor, enTpm) in new[] { (Tpm, true), (Software, false) })
        {
            try
            {
                var creacion = new CngKeyCreationParameters
                {
                    Provider = proveedor,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey
                };
                // OverwriteExistingKey also covers a key that Borrar failed to remove.
                var key = CngKey.Create(CngAlgorithm.ECDsaP256, Nombre, creacion);
                return (new ECDsaCng(key), enTpm);
            }
            catch (CryptographicException) when (enTpm)
            {
                // Sin TPM utilizable se prueba con el proveedor de software.
            }
        }
        throw new CryptographicException("No se pudo crear la llave de la sesión.");
    }

    /// <summary>La llave guardada, o null si no hay ninguna en este equipo.</summary>
    public static ECDsa? Abrir()
    {
        // Same order as Crear, so the TPM key is preferred. A provider that throws is skipped.
        foreach (var proveedor in new[] { Tpm, Software })
        {
            try
            {
                if (CngKey.Exists(Nombre, proveedor))
                    return new ECDsaCng(CngKey.Open(Nombre, proveedor));
            }
            catch (CryptographicException) { }
        }
        return null;
    }

    public static void Borrar()
    {
        foreach (var proveedor in new[] { Tpm, Software })
        {
            try
            {
                if (CngKey.Exists(Nombre, proveedor))
                    CngKey.Open(Nombre, proveedor).Delete();
            }
            catch (CryptographicException) { }
        }
    }

    // Firma del mensaje en UTF-8 con SHA-256, en formato IEEE P1363 (32+32 bytes).
    public static byte[] Firmar(ECDsa llave, string mensaje) =>
        llave.SignData(Encoding.UTF8.GetBytes(mensaje), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
}
