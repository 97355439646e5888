using System.Security.Cryptography;
using System.Text;

namespace FenriRia.Cripto;

/// <summary>
/// Las llaves de un dispositivo: una ECDH P-256 para abrir sobres y una ECDSA P-256 para firmar,
/// con su huella para leerse en voz alta.
/// </summary>
public sealed class LlavesDispositivo : IDisposable
{
    public ECDiffieHellman Cifrado { get; }   // abre sobres, ECDH P-256
    public ECDsa Firma { get; }              // firma la aprobación y el secreto, ECDSA P-256

    /// <summary>
    /// Takes ownership of both keys, and Dispose releases them.
    /// </summary>
    LlavesDispositivo(ECDiffieHellman cifrado, ECDsa firma) { Cifrado = cifrado; Firma = firma; }

    public static LlavesDispositivo Generar() =>
        new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256), ECDsa.Create(ECCurve.NamedCurves.nistP256));

    // Para rearmar el juego de llaves a partir de unas ya cargadas.
    public static LlavesDispositivo Desde(ECDiffieHellman cifrado, ECDsa firma) => new(cifrado, firma);

    public static LlavesDispositivo Importar(byte[] pkcs8Cifrado, byte[] pkcs8Firma)
    {
        // PKCS#8 carries its own curve, so none is fixed before the import.
        ECDiffieHellman cifrado = ECDiffieHellman.Create();
        cifrado.ImportPkcs8PrivateKey(pkcs8Cifrado, out _);
        ECDsa firma = ECDsa.Create();
        firma.ImportPkcs8PrivateKey(pkcs8Firma, out _);
        return new LlavesDispositivo(cifrado, firma);
    }

    /// <summary>
    /// These export again on every read, so reading Huella exports both public keys each time.
    /// </summary>
    public byte[] PublicaCifrado => Cifrado.ExportSubjectPublicKeyInfo();
    public byte[] PublicaFirma => Firma.ExportSubjectPublicKeyInfo();
    /// <summary>
    /// Private keys come out as unencrypted PKCS#8, so the returned bytes must be kept secret.
    /// </summary>
    public byte[] PrivadaCifrado => Cifrado.ExportPkcs8PrivateKey();
    public byte[] PrivadaFirma => Firma.ExportPkcs8PrivateKey();
    public string Huella => Boveda.Huella(PublicaCifrado, PublicaFirma);

    public byte[] Firmar(string mensaje) => Boveda.Firmar(Firma, mensaje);

    public void Dispose() { Cifrado.Dispose(); Firma.Dispose(); }
}

/// <summary>
/// Los mensajes que se firman tienen que construirse IGUAL en el Central y en el móvil; en
/// un solo lado, un reordenado los deja sin validar y no hay ningún error visible.
/// </summary>
public static class MensajesFirmados
{
    // Alta de un dispositivo nuevo, con su huella.
    public static string Aprobar(Guid dispositivoNuevo, string huellaNuevo, long unixSegundos) =>
        $"fenriria/aprobar/v1|{dispositivoNuevo}|{huellaNuevo}|{unixSegundos}";

    // Cada versión del secreto va firmada junto con el resumen de lo cifrado y de sus sobres.
    public static string Secreto(string rustDeskId, int version, int modo, byte[] cifrado,
        IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres) =>
        $"fenriria/secreto/v1|{rustDeskId}|{version}|{modo}|{Boveda.Resumen(cifrado)}|{ResumenSobres(sobres)}";

    /// <summary>
    /// Field order, separators and the version prefix are all part of the signed bytes. Changing
    /// any of them invalidates signatures made by the other side.
    /// </summary>
    public static string Compartir(string rustDeskId, long usuarioDestino, int permiso, int version, long unixSegundos) =>
        $"fenriria/compartir/v1|{rustDeskId}|{usuarioDestino}|{permiso}|{version}|{unixSegundos}";

    /// <summary>
    /// Public keys enter as their SHA-256 hex digest rather than raw bytes, keeping the signed
    /// message plain text.
    /// </summary>
    public static string AutorizarAgente(string rustDeskId, byte[] publicaAgente, long unixSegundos) =>
        $"fenriria/agente/v1|{rustDeskId}|{Boveda.Resumen(publicaAgente)}|{unixSegundos}";

    public static string IdAgente(string uuid, byte[] publicaAgente, long unixSegundos) =>
        $"fenriria/id-agente/v1|{uuid}|{Boveda.Resumen(publicaAgente)}|{unixSegundos}";

    /// <summary>
    /// Values are inserted exactly as given, with no trimming or escaping, so both sides must pass
    /// identical strings.
    /// </summary>
    public static string InfoAgente(string rustDeskId, string hostname, string usuario, string sistema, string version, long unixSegundos) =>
        $"fenriria/info-agente/v1|{rustDeskId}|{hostname}|{usuario}|{sistema}|{version}|{unixSegundos}";

    public static string RegistrarAgente(string rustDeskId, string uuid, byte[] publicaAgente, long unixSegundos) =>
        $"fenriria/registrar-agente/v1|{rustDeskId}|{uuid}|{Boveda.Resumen(publicaAgente)}|{unixSegundos}";

    public static string InscribirMovil(Guid dispositivo, byte[] publicaEquipo, long unixSegundos) =>
        $"fenriria/inscribir-movil/v1|{dispositivo}|{Boveda.Resumen(publicaEquipo)}|{unixSegundos}";

    public static string SecretoAgente(string rustDeskId, int version, byte[] cifrado, long unixSegundos) =>
        $"fenriria/secreto-agente/v1|{rustDeskId}|{version}|{Boveda.Resumen(cifrado)}|{unixSegundos}";

    public static string EstadoAgente(string rustDeskId, long unixSegundos) =>
        $"fenriria/estado-agente/v1|{rustDeskId}|{unixSegundos}";

    // Sin contraseña propia, el resumen va como "-".
    public static string ContrasenaPropia(string rustDeskId, byte[]? cifrado, long unixSegundos) =>
        $"fenriria/propia/v1|{rustDeskId}|{(cifrado == null ? "-" : Boveda.Resumen(cifrado))}|{unixSegundos}";

    /// <summary>
    /// A null ciphertext signs "-" in place of a digest, so having no password is signed as well.
    /// </summary>
    public static string PropiaAgente(string rustDeskId, byte[]? cifrado, long unixSegundos) =>
        $"fenriria/propia-agente/v1|{rustDeskId}|{(cifrado == null ? "-" : Boveda.Resumen(cifrado))}|{unixSegundos}";

    // Contraseña recordada: mismo modelo que el secreto de un equipo, con el resumen de lo cifrado y de sus sobres.
    public static string Recordada(string rustDeskId, byte[] cifrado,
        IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres) =>
        $"fenriria/recordada/v1|{rustDeskId}|{Boveda.Resumen(cifrado)}|{ResumenSobres(sobres)}";

    /// <summary>
    /// Sorted by id and then by device, so the digest does not depend on the order the entries
    /// arrive in.
    /// </summary>
    public static string RecordadaSobres(IEnumerable<(string RustDeskId, Guid Dispositivo, byte[] Sobre)> entregas) =>
        "fenriria/recordada-sobres/v1|" + Boveda.Resumen(Encoding.UTF8.GetBytes(string.Join(";",
            entregas.OrderBy(e => e.RustDeskId).ThenBy(e => e.Dispositivo).Select(e => $"{e.RustDeskId}:{e.Dispositivo}:{Boveda.Resumen(e.Sobre)}"))));

    // Sobres de una versión ya aprobada para dispositivos que no estaban en ella, sin tocar los demás.
    public static string SobresAgente(string rustDeskId, int version, IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres, long unixSegundos) =>
        $"fenriria/sobres-agente/v1|{rustDeskId}|{version}|{ResumenSobres(sobres)}|{unixSegundos}";

    /// <summary>
    /// Carries no timestamp: the challenge is the only field that varies besides the id.
    /// </summary>
    public static string MotorEquipo(string rustDeskId, string reto) =>
        "fenriria/motor-equipo/v1|" + rustDeskId + "|" + reto;

    // Reanudar una sesión guardada.
    public static string Reanudar(Guid sesionGuardada, long unixSegundos) =>
        $"fenriria/reanudar/v1|{sesionGuardada}|{unixSegundos}";

    /// <summary>
    /// Sorted by device id before joining, so the same envelopes in any order give the same digest.
    /// </summary>
    public static string ResumenSobres(IEnumerable<(Guid Dispositivo, byte[] Sobre)> sobres) =>
        Boveda.Resumen(Encoding.UTF8.GetBytes(string.Join(";", sobres.OrderBy(s => s.Dispositivo).Select(s => $"{s.Dispositivo}:{Boveda.Resumen(s.Sobre)}"))));
}
