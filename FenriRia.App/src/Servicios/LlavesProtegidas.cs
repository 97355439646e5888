using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenriRia.App.Servicios;

/// <summary>
/// Las llaves del dispositivo (cifrado y firma) guardadas en el almacén de
/// llaves de Windows (CNG, KSP). Se crean o importan como no exportables:
/// la llave privada no se puede sacar en claro del almacén.
/// </summary>
public static class LlavesProtegidas
{
    private const string Proveedor = "Microsoft Software Key Storage Provider";
    public const string NombreCifrado = "FenriRia-Dispositivo-Cifrado";
    public const string NombreFirma = "FenriRia-Dispositivo-Firma";

    /// <summary>
    /// Both keys must be present. A store holding only one of them counts as having none.
    /// </summary>
    public static bool Existen() =>
        CngKey.Exists(NombreCifrado, Kps) && CngKey.Exists(NombreFirma, Kps);

    /// <summary>
    /// CngKey.Open throws CryptographicException when no key has that name, so check Existen first.
    /// </summary>
    public static (ECDiffieHellman Cifrado, ECDsa Firma) Abrir() => (
        new ECDiffieHellmanCng(CngKey.Open(NombreCifrado, Kps)),
        new ECDsaCng(CngKey.Open(NombreFirma, Kps)));

    public static (ECDiffieHellman Cifrado, ECDsa Firma) Crear()
    {
        static CngKey Nueva(string nombre, CngAlgorithm alg) => CngKey.Create(alg, nombre, new CngKeyCreationParameters
        {
            Provider = Kps,
            ExportPolicy = CngExportPolicies.None,
            KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
        });
        // Both keys are deleted first, so the new pair is always created together and never sits
        // beside a key from an earlier pair.
        Borrar();
        return (new ECDiffieHellmanCng(Nueva(NombreCifrado, CngAlgorithm.ECDiffieHellmanP256)),
                new ECDsaCng(Nueva(NombreFirma, CngAlgorithm.ECDsaP256)));
    }

    /// <summary>Importa las llaves EN CLARO (PKCS#8) al almacén de KSP, con
    /// nombre, persistidas y marcadas como no exportables.</summary>
    public static void Importar(byte[] pkcs8Cifrado, byte[] pkcs8Firma)
    {
        ImportarUna(NombreCifrado, pkcs8Cifrado);
        ImportarUna(NombreFirma, pkcs8Firma);
    }

    /// <summary>
    /// Absent keys are skipped, so this does nothing when no keys are stored.
    /// </summary>
    public static void Borrar()
    {
        foreach (var n in new[] { NombreCifrado, NombreFirma })
            if (CngKey.Exists(n, Kps)) using (var k = CngKey.Open(n, Kps)) k.Delete();
    }

    private static CngProvider Kps => new(Proveedor);

    // ---- CNG nativo: importar un PKCS#8 como llave con nombre ---------------

    private const int NCRYPT_OVERWRITE_KEY_FLAG = 0x00000080;
    /// <summary>
    /// Leaves the imported key open for changes. The export policy can only be set before
    /// NCryptFinalizeKey.
    /// </summary>
    private const int NCRYPT_DO_NOT_FINALIZE_KEY_FLAG = 0x00000400;
    private const int NCRYPTBUFFER_PKCS_KEY_NAME = 45;
    /// <summary>
    /// Stores the property with the persisted key, not only on this open handle.
    /// </summary>
    private const uint NCRYPT_PERSIST_FLAG = 0x80000000;

    /// <summary>Importa una llave con el nombre dado, le fija la política de
    /// exportación a ninguna y la guarda en el almacén.</summary>
    private static void ImportarUna(string nombre, byte[] pkcs8)
    {
        Comprobar(NCryptOpenStorageProvider(out var prov, Proveedor, 0), "abrir el almacén");
        // The terminator is part of the bytes and of cbBuffer, because native code reads the name
        // as a null-terminated UTF-16 string.
        var nom = Encoding.Unicode.GetBytes(nombre + "\0");
        // Pinned so the address handed to native code stays valid while the garbage collector
        // moves objects.
        var nomH = GCHandle.Alloc(nom, GCHandleType.Pinned);
        // Starts as default so the finally block can tell whether this allocation happened before
        // an exception.
        GCHandle algH = default;
        try
        {
            // El nombre de la llave va en el descriptor: así queda persistida con ese nombre.
            algH = GCHandle.Alloc(new NCryptBuffer[]
            {
                new() { cbBuffer = nom.Length, BufferType = NCRYPTBUFFER_PKCS_KEY_NAME, pvBuffer = nomH.AddrOfPinnedObject() },
            }, GCHandleType.Pinned);

            var desc = new NCryptBufferDesc
            {
                ulVersion = 0,
                cBuffers = 1,
                pBuffers = algH.AddrOfPinnedObject(),
            };

            // Sin finalizar: antes hay que fijar la política de exportación.
            Comprobar(NCryptImportKey(prov, IntPtr.Zero, "PKCS8_PRIVATEKEY",
                ref desc, out var llave, pkcs8, pkcs8.Length,
                NCRYPT_OVERWRITE_KEY_FLAG | NCRYPT_DO_NOT_FINALIZE_KEY_FLAG), "importar la llave");
            try
            {
                // Política de exportación 0: la privada no se puede exportar.
                int len = 4;
                // The policy is a 4-byte integer, and GetBytes(0) yields exactly len bytes.
                Comprobar(NCryptSetProperty(llave, "Export Policy", BitConverter.GetBytes(0), len, NCRYPT_PERSIST_FLAG), "marcarla no exportable");
                Comprobar(NCryptFinalizeKey(llave, 0), "guardarla");
            }
            finally { NCryptFreeObject(llave); }
        }
        finally
        {
            if (algH.IsAllocated) algH.Free();
            nomH.Free();
            NCryptFreeObject(prov);
        }
    }

    /// <summary>
    /// Any nonzero native status is a failure. For example, r = -1 is reported as 0xFFFFFFFF.
    /// </summary>
    private static void Comprobar(int r, string que)
    {
        if (r != 0) throw new CryptographicException(
            $"No se pudo {que} (0x{r:X8}).");
    }

    /// <summary>
    /// Field order and sizes must match the native structure. nint follows the process's pointer
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBufferDesc
    {
        public int ulVersion;
        public int cBuffers;
        public nint pBuffers;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBuffer
    {
        public int cbBuffer;
        public int BufferType;
        public nint pvBuffer;
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint prov, string nombre, int flags);
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptImportKey(nint prov, nint llaveImport, string tipoBlob,
        ref NCryptBufferDesc desc, out nint llave,
        [In] byte[] datos, int largo, int flags);
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetProperty(nint objeto, string propiedad,
        [In] byte[] valor, int largo, uint flags);
    [DllImport("ncrypt.dll")]
    private static extern int NCryptFinalizeKey(nint llave, int flags);
    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(nint objeto);
}
