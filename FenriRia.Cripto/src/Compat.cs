using System.Security.Cryptography;

namespace FenriRia.Cripto;

// La tag de AES-GCM es siempre de 16 bytes, así el empaquetado es el mismo en todo.
internal static class Compat
{
    public static AesGcm Aes(byte[] llave) => new(llave, tagSizeInBytes: 16);
    /// <summary>
    /// The raw shared secret is not hashed here, so HKDF does all the key derivation.
    /// </summary>
    public static byte[] SecretoCrudo(ECDiffieHellman propia, ECDiffieHellmanPublicKey otra) => propia.DeriveRawSecretAgreement(otra);
}
