using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// <summary>
/// Lo único que este cliente guarda entre arranques. Cifrado con DPAPI: sin la sesión
/// del usuario de Windows, el archivo es ruido.
/// </summary>
public class AlmacenLocal
{
    /// <summary>
    /// Changing this value makes every saved file unreadable. They then read as absent, so new keys
    /// are generated and the device is no longer known.
    /// </summary>
    private static readonly byte[] Entropia = "fenriria/almacen/v1"u8.ToArray();
    private readonly string _dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriRia");

    /// <summary>
    /// Las claves han estado siempre en un archivo en claro (protegidas por una sola
    /// capa de DPAPI): este las lleva al TPM, de donde no salen. Si el TPM no está,
    /// siguen como estaban — un equipo sin TPM no puede perder el acceso por una
    /// mejora de seguridad.
    /// </summary>
    private bool _protegidas;

    public LlavesDispositivo ObtenerLlaves(out Guid? dispositivo, string servidor)
    {
        var todo = Leer<DatosLlaves>("llaves.bin");
        // The saved device id only counts for the server it was enrolled with; pointing at another
        // server returns null.
        dispositivo = todo is not null && todo.Servidor == servidor ? todo.Dispositivo : null;

        try
        {
            if (todo is not null && todo.Protegidas && LlavesProtegidas.Existen())
            {
                _protegidas = true;
                var (cifrado, firma) = LlavesProtegidas.Abrir();
                return LlavesDispositivo.Desde(cifrado, firma);
            }
            // De la versión en que estaban cifradas con DPAPI a secas: entran al TPM, y
            // el archivo pierde las claves en claro. Las mismas: las de enrolado y cifrado
            // tienen huella, y el servidor las reconoce sin reinscribir el dispositivo.
            if (todo?.PrivadaCifrado is { } privadaCifrado && todo.PrivadaFirma is { } privadaFirma)
            {
                using var viejas = LlavesDispositivo.Importar(privadaCifrado, privadaFirma);
                LlavesProtegidas.Importar(privadaCifrado, privadaFirma);
                var (cifrado, firma) = LlavesProtegidas.Abrir();
                var nuevas = LlavesDispositivo.Desde(cifrado, firma);
                // The TPM copy must carry the same public keys as the file, because those are the
                // ones the server knows. On a mismatch the TPM copy is deleted and the file keys
                // are used.
                if (!new Span<byte>(nuevas.PublicaCifrado).SequenceEqual(viejas.PublicaCifrado)
                    || !new Span<byte>(nuevas.PublicaFirma).SequenceEqual(viejas.PublicaFirma))
                {
                    // No debería pasar. Si pasa, mandan las del archivo, que son las que
                    // el servidor conoce.
                    nuevas.Dispose();
                    LlavesProtegidas.Borrar();
                    return LlavesDispositivo.Importar(privadaCifrado, privadaFirma);
                }
                _protegidas = true;
                // The private keys leave the file only after the TPM copy has matched, so a failed
                // import never loses them.
                Escribir("llaves.bin", todo with { PrivadaCifrado = null, PrivadaFirma = null, Protegidas = true });
                return nuevas;
            }
            // With no file, or with a file marked protected whose TPM keys are gone, new keys are
            // created. The server does not know them, so the device id is cleared.
            if (todo is null || todo.Protegidas)
            {
                var (cifrado, firma) = LlavesProtegidas.Crear();
                _protegidas = true;
                dispositivo = null;
                Escribir("llaves.bin", new DatosLlaves(null, null, null, servidor, true));
                return LlavesDispositivo.Desde(cifrado, firma);
            }
        }
        catch (CryptographicException)
        {
            // Any TPM failure falls back to keys kept in the file.
            _protegidas = false;
        }

        // Sin TPM: las de siempre. Un TPM ausente o con el bit de intento de propiedad
        // apagado no puede detener la app.
        if (todo?.PrivadaCifrado is { } cifradoEnArchivo && todo.PrivadaFirma is { } firmaEnArchivo)
            return LlavesDispositivo.Importar(cifradoEnArchivo, firmaEnArchivo);
        // This is also reached when a protected file has no TPM to open. New file keys replace it,
        // and the device id is dropped.
        var generadas = LlavesDispositivo.Generar();
        Escribir("llaves.bin", new DatosLlaves(generadas.PrivadaCifrado, generadas.PrivadaFirma, null, servidor));
        dispositivo = null;
        return generadas;
    }

    /// <summary>
    /// While the keys live in the TPM, the file must not hold private keys again.
    /// </summary>
    public void GuardarDispositivo(LlavesDispositivo llaves, Guid dispositivo, string servidor)
        => Escribir("llaves.bin", _protegidas
            ? new DatosLlaves(null, null, dispositivo, servidor, true)
            : new DatosLlaves(llaves.PrivadaCifrado, llaves.PrivadaFirma, dispositivo, servidor));

    public string? TokenDispositivoRecordado
    {
        get => LeerTexto("recordado.bin");
        set => EscribirTexto("recordado.bin", value);
    }

    /// <summary>
    /// La contraseña de acceso no atendido de este equipo. Cifrada con DPAPI como el
    /// resto de este archivo.
    /// </summary>
    public string? ContrasenaEsteEquipo
    {
        get => LeerTexto("este-equipo.bin");
        set => EscribirTexto("este-equipo.bin", value);
    }

    /// <summary>
    /// La sesión web. Cifrado con DPAPI como el resto: sin la sesión de Windows, ruido.
    /// </summary>
    public DatosSesionGuardada? SesionGuardada
    {
        get => Leer<DatosSesionGuardada>("sesion.bin");
        set
        {
            if (value is null) EscribirTexto("sesion.bin", null);
            else Escribir("sesion.bin", value);
        }
    }

    public record DatosSesionGuardada(Guid Id, DateTimeOffset Expira, string? Correo, bool EnTpm);

    private record DatosLlaves(byte[]? PrivadaCifrado, byte[]? PrivadaFirma, Guid? Dispositivo, string Servidor,
        bool Protegidas = false);

    private T? Leer<T>(string archivo) where T : class
    {
        var t = LeerTexto(archivo);
        return t is null ? null : JsonSerializer.Deserialize<T>(t);
    }

    private void Escribir<T>(string archivo, T valor) => EscribirTexto(archivo, JsonSerializer.Serialize(valor));

    private string? LeerTexto(string archivo)
    {
        var ruta = Path.Combine(_dir, archivo);
        if (!File.Exists(ruta)) return null;
        try
        {
            var b = ProtectedData.Unprotect(File.ReadAllBytes(ruta), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(b);
        }
        catch (CryptographicException) { return null; }  // de otra cuenta o dañado: como si no estuviera
    }

    private void EscribirTexto(string archivo, string? texto)
    {
        Directory.CreateDirectory(_dir);
        var ruta = Path.Combine(_dir, archivo);
        // A null value deletes the file, which later reads as absent.
        if (texto is null) File.Delete(ruta);
        else File.WriteAllBytes(ruta, ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia,
            DataProtectionScope.CurrentUser));
    }
}
