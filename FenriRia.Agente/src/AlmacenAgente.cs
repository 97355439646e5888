using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace FenriRia.Agente;

/// <summary>
/// Estado persistente del agente: identidad del RustDesk, la contraseña inyectada y la llave de firma del canal de mando.
/// Se escribe cifrado con DPAPI en LocalMachine (lo descifra cualquier proceso del equipo, también en la sesión del usuario)
/// y solo puede leerlo SYSTEM y los administradores.
/// </summary>
public class AlmacenAgente(ILogger<AlmacenAgente> log)
{
    /// <summary>
    /// Reading needs the same entropy that protected the data. If this changes, existing state
    /// fails to decrypt and the agent starts empty.
    /// </summary>
    private static readonly byte[] Entropia = "fenriria/agente/v1"u8.ToArray();
    internal const string NombreLlave = "FenriRia-Agente";
    internal static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");

    public static string Carpeta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenriRia", "agente");

    private static string RutaEstado => Path.Combine(Carpeta, "estado.bin");

    public virtual Estado Leer()
    {
        AsegurarCarpeta();
        // A missing file means a first run: empty state, Version 0.
        if (!File.Exists(RutaEstado)) return new Estado(null, null, null, 0);
        try
        {
            var plano = ProtectedData.Unprotect(File.ReadAllBytes(RutaEstado), Entropia, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<Estado>(plano) ?? new Estado(null, null, null, 0);
        }
        catch (CryptographicException ex)
        {
            // Only a decryption failure resets to empty state. Malformed JSON still throws to the
            // caller.
            log.LogError(ex, "Estado del agente ilegible: se empieza de cero (habrá que volver a inscribir el equipo).");
            return new Estado(null, null, null, 0);
        }
    }

    public virtual void Guardar(Estado e)
    {
        AsegurarCarpeta();
        // Writing to a temporary file and then moving it over the real one means a crash mid-write
        // leaves the previous estado.bin intact, never a truncated one.
        var ruta = RutaEstado + ".tmp";
        File.WriteAllBytes(ruta, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(e), Entropia, DataProtectionScope.LocalMachine));
        File.Move(ruta, RutaEstado, overwrite: true);
    }

    /// <summary>La llave de firma de la secuencia segura: la crea y guarda el propio servicio la primera vez que arranca.</summary>
    public virtual (ECDsa Llave, bool EnTpm) LlaveFirma()
    {
        foreach (var (proveedor, tpm) in (ReadOnlySpan<(CngProvider, bool)>)[(Tpm, true), (CngProvider.MicrosoftSoftwareKeyStorageProvider, false)])
        {
            try
            {
                // Existing keys are checked first, TPM before software, so each restart reuses the
                // key already made instead of creating another.
                if (CngKey.Exists(NombreLlave, proveedor, CngKeyOpenOptions.MachineKey))
                    return (new ECDsaCng(CngKey.Open(NombreLlave, proveedor, CngKeyOpenOptions.MachineKey)), tpm);
            }
            catch (CryptographicException) { /* proveedor no disponible: seguimos */ }
        }
        foreach (var (proveedor, tpm) in (ReadOnlySpan<(CngProvider, bool)>)[(Tpm, true), (CngProvider.MicrosoftSoftwareKeyStorageProvider, false)])
        {
            try
            {
                // The key is a machine key with no export, so the private half stays inside the
                // provider.
                var llave = CngKey.Create(CngAlgorithm.ECDsaP256, NombreLlave, new CngKeyCreationParameters
                {
                    Provider = proveedor,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey
                });
                log.LogInformation("Llave del agente creada ({Donde}).", tpm ? "TPM" : "almacén de software");
                return (new ECDsaCng(llave), tpm);
            }
            catch (CryptographicException) when (tpm) { /* sin TPM práctico: software */ }
        }
        throw new CryptographicException("No se pudo crear la llave del agente.");
    }

    private static void AsegurarCarpeta()
    {
        var acl = new DirectorySecurity();
        // Inherited rules are dropped, leaving SYSTEM and Administrators as the only entries.
        acl.SetAccessRuleProtection(true, false);
        foreach (var sid in (ReadOnlySpan<WellKnownSidType>)[WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid])
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var dir = new DirectoryInfo(Carpeta);
        // The folder's ACL is reapplied on every read and write, undoing any change made in
        // between.
        if (!dir.Exists) dir.Create(acl); else dir.SetAccessControl(acl);
    }

    public record Estado(string? RustDeskId, string? Contrasena, byte[]? Llave, int Version, Inscripcion? Pendiente = null,
        string? Propia = null, string? PropiaServidor = null, bool PropiaPorSubir = false,
        List<ContrasenaEquipo>? Contrasenas = null, DateTimeOffset? Rotada = null)
    {
        /// <summary>Todas las contraseñas del equipo; si el estado es anterior a las rotaciones, la vigente como única.</summary>
        public List<ContrasenaEquipo> ListaContrasenas => Contrasenas ?? (
                Propia is null ? []
                : new List<ContrasenaEquipo> { new("Propia", Propia, DateTimeOffset.UtcNow) });
    }

    /// <summary>Contraseña que el RustDesk acepta (forzada por Config) o recibida por el canal de mando.</summary>
    public record ContrasenaEquipo(string Nombre, string Valor, DateTimeOffset Creada);

    /// <summary>Contraseña y llave recibidas del servidor (por el canal de bootstrap o por el de mando), pendientes de inyectar en el RustDesk en su momento.</summary>
    public record Inscripcion(string Contrasena, byte[] Llave, int Version);
}
