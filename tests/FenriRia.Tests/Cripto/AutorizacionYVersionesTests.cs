/*
 * Tests for helpers with no outside state: engine authorization proofs, signed release checks,
 * password and name rules, and digests of envelope lists that ignore order. AutorizacionMotor
 * derives a key from a password and an id, then builds a viewer proof and a device proof, both
 * bound to the session and both fingerprints. Verificar finds which stored password accounts for a
 * viewer proof and returns the matching device proof. Versiones checks ECDSA signatures over
 * messages that differ by platform.
 */
using System.Security.Cryptography;
using System.Text;
using FenriRia.Cripto;

namespace FenriRia.Tests.Cripto;

public class AutorizacionMotorTests
{
    /// <summary>
    /// Fixed id, session and fingerprints shared by every proof in this class.
    /// </summary>
    const string Id = "123456789", Sesion = "sesion-1";
    const string HuellaVisor = "sha-256 AA:BB", HuellaEquipo = "sha-256 CC:DD";

    [Fact]
    public void VerificarDevuelveLaContrasenaQueExplicaLaPruebaDelVisor()
    {
        // The proof comes from the second password; Verificar must get past the first and the
        // empty one and name "Segunda".
        var prueba = AutorizacionMotor.PruebaVisor(AutorizacionMotor.Clave("Segunda-2", Id), Sesion, HuellaVisor, HuellaEquipo);
        (string, string)[] contrasenas = [("Primera", "Primera-1"), ("Vacia", ""), ("Segunda", "Segunda-2")];

        var r = AutorizacionMotor.Verificar(contrasenas, Id, Sesion, HuellaVisor, HuellaEquipo, prueba);

        Assert.NotNull(r);
        Assert.Equal("Segunda", r.Value.Nombre);
        var esperada = AutorizacionMotor.PruebaEquipo(AutorizacionMotor.Clave("Segunda-2", Id), Sesion, HuellaVisor, HuellaEquipo);
        // The returned key is the device-side proof for the same password, session and
        // fingerprints.
        Assert.Equal(esperada, r.Value.Clave);
    }

    [Fact]
    public void VerificarDaNullSiLasHuellasDifierenONingunaContrasenaSirve()
    {
        var prueba = AutorizacionMotor.PruebaVisor(AutorizacionMotor.Clave("Segunda-2", Id), Sesion, HuellaVisor, HuellaEquipo);

        // Changing only the device fingerprint makes the same proof fail, so both fingerprints are
        // bound into it.
        Assert.Null(AutorizacionMotor.Verificar([("Segunda", "Segunda-2")], Id, Sesion, HuellaVisor, "sha-256 EE:FF", prueba));
        Assert.Null(AutorizacionMotor.Verificar([("Otra", "Otra-3")], Id, Sesion, HuellaVisor, HuellaEquipo, prueba));
    }

    [Fact]
    public void LaHuellaDejaFueraElNombreDelAlgoritmo()
    {
        // Surrounding spaces and the algorithm prefix are dropped and the hex is uppercased; a
        // bare fingerprint gives the same result.
        Assert.Equal("AB:CD", AutorizacionMotor.Huella(" sha-256 ab:cd "));
        Assert.Equal("AB:CD", AutorizacionMotor.Huella("ab:cd"));
    }
}

public class VersionesTests
{
    static (string Publica, Func<string, byte[]> Firmar) Llave()
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The public key is base64 SubjectPublicKeyInfo; signatures are SHA-256 in DER sequence
        // form.
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
            m => ecdsa.SignData(Encoding.UTF8.GetBytes(m), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void UnaFirmaBuenaPasaYUnCambioLaTumba()
    {
        var (publica, firmar) = Llave();
        // The message is signed with the hash "abcdef" and checked with "ABCDEF", and it passes,
        // so the case of the hash does not matter.
        var firma = firmar(Versiones.Mensaje("2.1.0", "FenriRia-2.1.0.exe", "abcdef"));

        Assert.True(Versiones.Verificar("2.1.0", "FenriRia-2.1.0.exe", "ABCDEF", firma, publica));
        Assert.False(Versiones.Verificar("2.1.0", "Otro.exe", "ABCDEF", firma, publica));
        Assert.False(Versiones.Verificar("2.1.0", "FenriRia-2.1.0.exe", "ABCDE0", firma, publica));
        // Without the key argument, a signature made by this test key must not pass.
        Assert.False(Versiones.Verificar("2.1.0", "FenriRia-2.1.0.exe", "ABCDEF", firma));
    }

    [Fact]
    public void UnaFirmaDeEscritorioNoValeParaAndroidNiMovil()
    {
        var (publica, firmar) = Llave();
        // Signed over the desktop message; the Android and mobile checks build different messages,
        // so they reject it.
        var firma = firmar(Versiones.Mensaje("2.1.0", "a.apk", "AB"));

        Assert.False(Versiones.VerificarAndroid("2.1.0", "a.apk", "AB", firma, publica));
        Assert.False(Versiones.VerificarMovil("2.1.0", "a.apk", "AB", firma, publica));
        Assert.True(Versiones.VerificarAndroid("2.1.0", "a.apk", "AB", firmar(Versiones.MensajeAndroid("2.1.0", "a.apk", "AB")), publica));
    }
}

public class ReglasContrasenaTests
{
    /// <summary>
    /// Each row is an input and a fragment expected in the error, or null for a valid password:
    /// null, too short, 65 characters, a space, ñ, an accented letter, no letter, no digit.
    /// </summary>
    [Theory]
    [InlineData(null, "Escribe")]
    [InlineData("Ab1", "corta")]
    [InlineData("Abcdefgh1Abcdefgh1Abcdefgh1Abcdefgh1Abcdefgh1Abcdefgh1Abcdefgh1AB", "larga")]
    [InlineData("Abc defg1", "espacios")]
    [InlineData("Abcñdefg1", "ñ")]
    [InlineData("Abcédefg1", "«é»")]
    [InlineData("12345678", "letra")]
    [InlineData("Abcdefgh", "número")]
    [InlineData("Abcdefg1!", null)]
    public void Validar(string? contrasena, string? error)
    {
        var r = ReglasContrasena.Validar(contrasena);
        if (error is null) Assert.Null(r);
        else Assert.Contains(error, r);
    }

    /// <summary>
    /// Blank is rejected, 31 characters gives a message mentioning 30, a line break is rejected,
    /// and surrounding spaces are accepted.
    /// </summary>
    [Theory]
    [InlineData("  ", "nombre")]
    [InlineData("0123456789012345678901234567890", "30")]
    [InlineData("Uno\nDos", "saltos")]
    [InlineData("  Administrador de la oficina  ", null)]
    public void ValidarNombre(string nombre, string? error)
    {
        var r = ReglasContrasena.ValidarNombre(nombre);
        if (error is null) Assert.Null(r);
        else Assert.Contains(error, r);
    }
}

public class MensajesFirmadosTests
{
    [Fact]
    public void LosResumenesNoDependenDelOrdenDeLosSobres()
    {
        (Guid, byte[]) a = (Guid.NewGuid(), [1]), b = (Guid.NewGuid(), [2]);
        // Swapping the two envelopes gives the same digest, while different content gives a
        // different one.
        Assert.Equal(MensajesFirmados.ResumenSobres([a, b]), MensajesFirmados.ResumenSobres([b, a]));
        Assert.NotEqual(MensajesFirmados.ResumenSobres([a]), MensajesFirmados.ResumenSobres([b]));

        (string, Guid, byte[]) x = ("111", a.Item1, [1]), y = ("222", b.Item1, [2]), z = ("111", b.Item1, [3]);
        // x and z share the id "111", and the digest must still be the same in either order.
        Assert.Equal(MensajesFirmados.RecordadaSobres([x, y, z]), MensajesFirmados.RecordadaSobres([z, y, x]));
    }
}
