using System.Security.Cryptography;
using System.Text;

namespace FenriRia.Cripto;

/// <summary>
/// Lo criptográfico del encendido remoto con permiso, sin ninguna dependencia de Windows:
/// la contraseña viaja cifrada de extremo a extremo, el relevo no puede leerla ni cambiársela en el
/// camino, y cada dispositivo recibe su propio sobre.
/// </summary>
public static class Boveda
{
    // ===== llave del secreto en el equipo, AES-GCM =====

    static readonly byte[] InfoSobre = "fenriria/sobre/v1"u8.ToArray();
    const byte VersionSobre = 1;
    const byte VersionSecreto = 1;

    public static byte[] NuevaLlaveEquipo() => RandomNumberGenerator.GetBytes(32);

    public static byte[] CifrarSecreto(string contrasena, byte[] llaveEquipo, string rustDeskId, int version) =>
        Cifrar(contrasena, llaveEquipo, DatosAsociados(rustDeskId, version));

    public static string DescifrarSecreto(byte[] blob, byte[] llaveEquipo, string rustDeskId, int version) =>
        Descifrar(blob, llaveEquipo, DatosAsociados(rustDeskId, version));

    public static byte[] CifrarPropia(string contrasena, byte[] llaveEquipo, string rustDeskId) =>
        Cifrar(contrasena, llaveEquipo, Encoding.UTF8.GetBytes("fenriria/propia/v1|" + rustDeskId));

    public static string DescifrarPropia(byte[] blob, byte[] llaveEquipo, string rustDeskId) =>
        Descifrar(blob, llaveEquipo, Encoding.UTF8.GetBytes("fenriria/propia/v1|" + rustDeskId));

    // La contraseña recordada, cifrada con la llave que se le pase y ligada al id del equipo.
    public static byte[] CifrarRecordada(string contrasena, byte[] llave, string rustDeskId) =>
        Cifrar(contrasena, llave, Encoding.UTF8.GetBytes("fenriria/recordada/v1|" + rustDeskId));

    public static string DescifrarRecordada(byte[] blob, byte[] llave, string rustDeskId) =>
        Descifrar(blob, llave, Encoding.UTF8.GetBytes("fenriria/recordada/v1|" + rustDeskId));

    // Mismo empaquetado para todas las contraseñas; lo que cambia son los datos asociados.
    static byte[] Cifrar(string contrasena, byte[] llaveEquipo, byte[] asociados)
    {
        byte[] textoPlano = Encoding.UTF8.GetBytes(contrasena);
        // A fresh random 12-byte nonce on every call. The GCM ciphertext is as long as the
        // plaintext.
        byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cifrado = new byte[textoPlano.Length];
        using (var aes = Compat.Aes(llaveEquipo))
            aes.Encrypt(nonce, textoPlano, cifrado, tag, asociados);
        CryptographicOperations.ZeroMemory(textoPlano);

        var blob = new List<byte> { VersionSecreto };
        // The blob is 1 + 12 + 16 + n bytes, so a 10-character ASCII password gives 39 bytes.
        blob.AddRange(nonce); blob.AddRange(tag); blob.AddRange(cifrado);   // [version][nonce 12][tag 16][cifrado]
        return blob.ToArray();
    }

    static string Descifrar(byte[] blob, byte[] llaveEquipo, byte[] asociados)
    {
        // 29 bytes is the shortest valid blob and means an empty ciphertext. Decrypt throws if the
        // tag, key, associated data or id do not match.
        if (blob.Length < 1 + 12 + 16 || blob[0] != VersionSecreto) throw new CryptographicException("Secreto con formato desconocido.");
        var nonce = blob.AsSpan(1, 12);
        var tag = blob.AsSpan(13, 16);
        var cifrado = blob.AsSpan(29);
        var textoPlano = new byte[cifrado.Length];
        using var aes = Compat.Aes(llaveEquipo);
        aes.Decrypt(nonce, cifrado, tag, textoPlano, asociados);
        return Encoding.UTF8.GetString(textoPlano);
    }

    // Ata el blob a la máquina y a su versión: no se cambia la contraseña de un equipo copiando la
    // fila de otro, ni resucitando una revocada.
    static byte[] DatosAsociados(string rustDeskId, int version) =>
        Encoding.UTF8.GetBytes($"fenriria/secreto/v1|{rustDeskId}|{version}");

    // ===== sobre con ECDH P-256 + HKDF + AES-GCM, un sobre por destinatario =====

    public static byte[] Envolver(byte[] datos, byte[] publicaDestinoSpki)
    {
        using var destino = ECDiffieHellman.Create();
        // SPKI carries its own curve, so none is fixed before the import.
        destino.ImportSubjectPublicKeyInfo(publicaDestinoSpki, out _);

        // A new ephemeral key per envelope, so each envelope gets its own derived key.
        using var efimera = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] publicaEfimera = efimera.ExportSubjectPublicKeyInfo();
        byte[] llave = DerivarLlaveSobre(efimera, destino.PublicKey, publicaEfimera, publicaDestinoSpki);

        byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cifrado = new byte[datos.Length];
        using (var aes = Compat.Aes(llave))
            aes.Encrypt(nonce, datos, cifrado, tag, publicaDestinoSpki);   // la pública del destinatario queda ligada al contenido
        CryptographicOperations.ZeroMemory(llave);

        // The length is stored as two big-endian bytes. The envelope is [version][length
        // 2][ephemeral public][nonce 12][tag 16][ciphertext].
        ushort largo = (ushort)publicaEfimera.Length;   // P-256 es corto, nunca llega ni cerca de 64 KB
        var sobre = new List<byte> { VersionSobre, (byte)(largo >> 8), (byte)largo };
        sobre.AddRange(publicaEfimera);
        sobre.AddRange(nonce);
        sobre.AddRange(tag);
        sobre.AddRange(cifrado);
        return sobre.ToArray();
    }

    public static byte[] Abrir(byte[] sobre, ECDiffieHellman privada)
    {
        if (sobre.Length < 3 || sobre[0] != VersionSobre) throw new CryptographicException("Sobre con formato desconocido.");
        int largo = (sobre[1] << 8) | sobre[2];
        // Checks the declared length before slicing, so a short envelope fails with a
        // CryptographicException instead of an out-of-range one.
        if (sobre.Length < 3 + largo + 12 + 16) throw new CryptographicException("Sobre truncado.");
        byte[] publicaEfimera = sobre.AsSpan(3, largo).ToArray();
        var nonce = sobre.AsSpan(3 + largo, 12);
        var tag = sobre.AsSpan(3 + largo + 12, 16);
        var cifrado = sobre.AsSpan(3 + largo + 28);

        using var efimera = ECDiffieHellman.Create();
        efimera.ImportSubjectPublicKeyInfo(publicaEfimera, out _);
        // The recipient's own SPKI must equal the bytes used as salt and associated data when
        // sealing, or opening fails.
        byte[] publicaPropia = privada.ExportSubjectPublicKeyInfo();
        byte[] llave = DerivarLlaveSobre(privada, efimera.PublicKey, publicaEfimera, publicaPropia);

        var datos = new byte[cifrado.Length];
        try
        {
            using var aes = Compat.Aes(llave);
            aes.Decrypt(nonce, cifrado, tag, datos, publicaPropia);
            return datos;
        }
        finally { CryptographicOperations.ZeroMemory(llave); }
    }

    static byte[] DerivarLlaveSobre(ECDiffieHellman propia, ECDiffieHellmanPublicKey otra, byte[] publicaEfimera, byte[] publicaDestino)
    {
        byte[] secreto = Compat.SecretoCrudo(propia, otra);
        try
        {
            // The salt joins both public keys in a fixed order, ephemeral first. Envolver and
            // Abrir reach the same key only when both use the same pair.
            byte[] sal = [.. publicaEfimera, .. publicaDestino];
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, secreto, 32, sal, InfoSobre);
        }
        finally { CryptographicOperations.ZeroMemory(secreto); }
    }

    // ===== firmas y huella =====

    // Los mensajes firmados se construyen igual en el Central y en el equipo (ver MensajesFirmados).
    public static byte[] Firmar(ECDsa privada, string mensaje) =>
        privada.SignData(Encoding.UTF8.GetBytes(mensaje), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static bool Verificar(byte[] publicaFirmaSpki, string mensaje, byte[] firma)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicaFirmaSpki, out _);
            // Signatures use the fixed r||s format, 64 bytes for P-256, not DER. The signer must
            // use the same format.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(mensaje), firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    // Revisa que los bytes que llegaron del cliente son de verdad una pública P-256 completa, antes de
    // guardarlos y de envolver sobres para ellos.
    public static bool EsPublicaP256(byte[] spki, bool firma)
    {
        try
        {
            if (firma)
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(spki, out int bytesLeidosFirma);
                // Rejects trailing bytes after the key and any key size other than 256.
                return bytesLeidosFirma == spki.Length && ecdsa.KeySize == 256;
            }
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(spki, out int bytesLeidos);
            return bytesLeidos == spki.Length && ecdh.KeySize == 256;
        }
        catch (CryptographicException) { return false; }
    }

    // La huella que se lee en voz alta para cotejar: doce cifras en tres grupos de cuatro.
    public static string Huella(byte[] publicaCifrado, byte[] publicaFirma)
    {
        ReadOnlySpan<byte> info = "fenriria/huella/v1"u8;
        // Order matters: swapping the two keys gives a different fingerprint.
        byte[] datos = [.. info, .. publicaCifrado, .. publicaFirma];
        // The first 8 hash bytes are read as an integer and kept to their last 12 decimal digits,
        // zero-padded. A value of 42 reads "0000 0000 0042".
        ulong numero = BitConverter.ToUInt64(SHA256.HashData(datos), 0) % 1_000_000_000_000;
        string d = numero.ToString("D12");
        return $"{d[..4]} {d[4..8]} {d[8..]}";
    }

    // Resumen SHA-256 en hexadecimal, con el que unos bytes quedan ligados a un mensaje firmado.
    public static string Resumen(byte[] datos) => Convert.ToHexString(SHA256.HashData(datos));
}
