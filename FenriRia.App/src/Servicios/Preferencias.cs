using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenriRia.App.Servicios;

/// <summary>
/// Preferencias de usuario de la app, locales a este PC. En appsettings.json
/// están las opciones del despliegue; aquí se guardan las que el usuario
/// cambia desde la app: la calidad de imagen, el tema y los grupos plegados.
/// </summary>
public class Preferencias
{
    /// <summary>
    /// Under LocalApplicationData, so the file is kept per Windows user on this PC.
    /// </summary>
    private static readonly string Ruta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenriRia", "preferencias.json");

    public string CalidadImagen { get; set; } = "best";

    /// <summary>Tema visual: "claro", "oscuro" o "sistema" (sigue al de Windows).</summary>
    public string Tema { get; set; } = "claro";

    /// <summary>Grupos de la lista de dispositivos plegados a mano (por Título).</summary>
    public List<string> GruposPlegados { get; set; } = new();

    // Comportamientos fijos: no se guardan ni se ofrecen como opción.
    [JsonIgnore]
    public bool OcultarAlConectar => true;
    [JsonIgnore]
    public bool OcultarAlRecibirConexion => true;
    [JsonIgnore]
    public bool MantenerSesion => true;

    /// <summary>
    /// A readable saved file wins entirely, and keys missing from it keep the property defaults.
    /// config only seeds CalidadImagen when there is no file or it cannot be read.
    /// </summary>
    public static Preferencias Cargar(Configuracion config)
    {
        try
        {
            if (File.Exists(Ruta))
            {
                var guardadas = JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(Ruta));
                // A file holding just the JSON literal null deserializes to null and falls through
                // to the defaults.
                if (guardadas is not null) return guardadas;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        { /* archivo ilegible: se empieza de los valores por defecto */ }

        return new Preferencias { CalidadImagen = config.CalidadImagen };
    }

    public void Guardar()
    {
        // Creates the folder on first save, since WriteAllText does not.
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
        File.WriteAllText(Ruta, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
