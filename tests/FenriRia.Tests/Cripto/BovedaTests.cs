/*
 * Tests for Boveda and LlavesDispositivo: symmetric encryption of three kinds of secret bound to a
 * device id (and to a version for the main secret), envelopes sealed to a P-256 ECDH public key,
 * signatures, checks on the format of public keys, and a readable fingerprint. Decryption and
 * opening failures are expected to throw CryptographicException rather than return a wrong value.
 */
using System.Security.Cryptography;
using FenriRia.Cripto;

namespace FenriRia.Tests.Cripto;

public class BovedaTests
{
    [Fact]
    public void LasTresContrasenasVanYVuelvenYSoloAbrenConSuIdVersionYLlave()
    {
        var llave = Boveda.NuevaLlaveEquipo();
        var otra = Boveda.NuevaLlaveEquipo();

        var secreto = Boveda.CifrarSecreto("Clave-123", llave, "111222333", 4);
        Assert.Equal("Clave-123", Boveda.DescifrarSecreto(secreto, llave, "111222333", 4));
        // The id differs by one digit, the version by one, or the key: each must fail, so id,
        // version and key are all bound to the ciphertext.
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarSecreto(secreto, llave, "111222334", 4));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarSecreto(secreto, llave, "111222333", 5));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarSecreto(secreto, otra, "111222333", 4));

        // Propia and Recordada take no version; only the id and the key bind them.
        var propia = Boveda.CifrarPropia("Propia-9", llave, "111222333");
        Assert.Equal("Propia-9", Boveda.DescifrarPropia(propia, llave, "111222333"));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarPropia(propia, llave, "999"));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarPropia(propia, otra, "111222333"));

        var recordada = Boveda.CifrarRecordada("Recuerdo-1", llave, "111222333");
        Assert.Equal("Recuerdo-1", Boveda.DescifrarRecordada(recordada, llave, "111222333"));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarRecordada(recordada, llave, "999"));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarRecordada(recordada, otra, "111222333"));
        // Each kind has its own associated data: one does not open as another.
        Assert.ThrowsAny<CryptographicException>(() => Boveda.DescifrarPropia(recordada, llave, "111222333"));
    }

    [Fact]
    public void UnSobreSoloLoAbreSuDestinatario()
    {
        using var destino = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var intruso = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] datos = [1, 2, 3, 4, 5];

        // Sealed with the recipient's public key only, so opening needs the matching private key.
        var sobre = Boveda.Envolver(datos, destino.ExportSubjectPublicKeyInfo());

        Assert.Equal(datos, Boveda.Abrir(sobre, destino));
        Assert.ThrowsAny<CryptographicException>(() => Boveda.Abrir(sobre, intruso));
    }

    [Fact]
    public void UnSobreTruncadoODeOtraVersionSeRechaza()
    {
        using var destino = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var sobre = Boveda.Envolver([9, 9], destino.ExportSubjectPublicKeyInfo());

        // Cut to 40 bytes or to 2 bytes, the envelope must be rejected with an exception.
        Assert.Throws<CryptographicException>(() => Boveda.Abrir(sobre[..40], destino));
        Assert.Throws<CryptographicException>(() => Boveda.Abrir(sobre[..2], destino));
        var otraVersion = (byte[])sobre.Clone();
        // Byte 0 is treated as the envelope version, so changing it to 2 must be rejected.
        otraVersion[0] = 2;
        Assert.Throws<CryptographicException>(() => Boveda.Abrir(otraVersion, destino));
    }

    [Fact]
    public void LaFirmaVerificaSoloElMensajeFirmado()
    {
        using var llaves = LlavesDispositivo.Generar();
        var firma = llaves.Firmar("fenriria/prueba|1");

        Assert.True(Boveda.Verificar(llaves.PublicaFirma, "fenriria/prueba|1", firma));
        // Changing one character of the message makes the signature fail.
        Assert.False(Boveda.Verificar(llaves.PublicaFirma, "fenriria/prueba|2", firma));
    }

    [Fact]
    public void EsPublicaP256RechazaBytesDeMas()
    {
        using var llaves = LlavesDispositivo.Generar();

        Assert.True(Boveda.EsPublicaP256(llaves.PublicaCifrado, firma: false));
        Assert.True(Boveda.EsPublicaP256(llaves.PublicaFirma, firma: true));
        // A trailing zero byte after a valid key must fail, so the whole input has to be the key.
        Assert.False(Boveda.EsPublicaP256([.. llaves.PublicaCifrado, 0], firma: false));
        Assert.False(Boveda.EsPublicaP256([.. llaves.PublicaFirma, 0], firma: true));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // The right format on the wrong curve is rejected.
        Assert.False(Boveda.EsPublicaP256(p384.ExportSubjectPublicKeyInfo(), firma: true));
    }

    [Fact]
    public void LaHuellaSonTresGruposDeCuatroCifras()
    {
        using var llaves = LlavesDispositivo.Generar();

        // For example "0123 4567 8901".
        Assert.Matches(@"^\d{4} \d{4} \d{4}$", llaves.Huella);
        // The device fingerprint must differ from Boveda.Huella taken with the signing key first
        // and the encryption key second.
        Assert.NotEqual(llaves.Huella, Boveda.Huella(llaves.PublicaFirma, llaves.PublicaCifrado));
    }
}
