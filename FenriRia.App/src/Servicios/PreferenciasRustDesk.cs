using System.IO;
using System.Text.RegularExpressions;

namespace FenriRia.App.Servicios;

/// <summary>
/// Calidad de imagen del motor de control remoto (RustDesk): se escribe en su
/// _default.toml (sección [options]) y, si existe, en el archivo del peer al
/// que se conecta. "best" usa image_quality custom con custom_image_quality
/// fijo, codec vp9, i444 y 60 fps; "balanced" y "low" dejan el codec en auto,
/// sin i444 y a 30 fps.
/// </summary>
public static class PreferenciasRustDesk
{
    /// <summary>
    /// Written as the string '150' in _default.toml and as the array [150] in a peer file.
    /// </summary>
    private const int TasaOptima = 150;

    /// <summary>
    /// Compared ordinally and case-sensitively, so "Best" is ignored.
    /// </summary>
    private static readonly string[] Validas = { "best", "balanced", "low" };

    // Cabecera "[options]" al principio de línea, con blancos opcionales detrás.
    private static readonly Regex Cabecera = new(@"^\[options\][ \t]*\r?$", RegexOptions.Multiline | RegexOptions.Compiled);
    // Inicio de cualquier sección.
    private static readonly Regex Seccion = new(@"^\[", RegexOptions.Multiline | RegexOptions.Compiled);

    private static System.Text.RegularExpressions.Regex CabeceraOpciones() => Cabecera;
    private static System.Text.RegularExpressions.Regex InicioDeSeccion() => Seccion;
    // %AppData%\<motor>\config
    private static string DirConfig(string motor) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), motor, "config");

    /// <summary>
    /// Aplica la receta correspondiente a la calidad pedida en el _default.toml
    /// del motor y, si existe, en el archivo del peer. Calidades desconocidas
    /// se ignoran. No lanza por errores de E/S ni de permisos: sin calidad
    /// especial la sesión sigue.
    /// </summary>
    public static void AplicarCalidad(string calidad, string rustDeskId, string motor = "RustDesk")
    {
        if (!Validas.Contains(calidad)) return;
        try
        {
            var dir = DirConfig(motor);
            // Created so the first write succeeds when the folder does not exist yet.
            Directory.CreateDirectory(dir);
            // The default file is written before the peer file. If the peer write fails, the
            // default file keeps the new values.
            AplicarEnDefault(Path.Combine(dir, motor + "_default.toml"), calidad);
            if (!string.IsNullOrEmpty(rustDeskId))
            {
                // Spaces are removed from the id: "123 456 789" becomes peers\123456789.toml. A
                // missing peer file is never created.
                var peer = Path.Combine(dir, "peers", rustDeskId.Replace(" ", "") + ".toml");
                if (File.Exists(peer)) AplicarEnPeer(peer, calidad);
            }
        }
        catch (IOException) { /* abierto por otro proceso: se reintentará la próxima conexión */ }
        catch (UnauthorizedAccessException) { }
    }

    // "best" se escribe al motor como "custom"; el resto tal cual.
    private static string CalidadMotor(string calidad) => calidad == "best" ? "custom" : calidad;

    private static (string Clave, string Valor)[] Opciones(string calidad) => calidad == "best"
        ? new[] {
            ("codec-preference", "vp9"),
            ("i444", "Y"),
            ("custom-fps", "60") }
        // balanced y low
        : new[] {
            ("codec-preference", "auto"),
            ("i444", "N"),
            ("custom-fps", "30") };

    // _default.toml: una sección "[options]"; claves ausentes se añaden.
    private static void AplicarEnDefault(string ruta, string calidad)
    {
        var texto = File.Exists(ruta) ? File.ReadAllText(ruta) : "";
        texto = FijarEnOpciones(texto, "image_quality", CalidadMotor(calidad));
        if (calidad == "best")
        {
            texto = FijarEnOpciones(texto, "custom_image_quality", TasaOptima.ToString());
        }
        foreach (var (clave, valor) in Opciones(calidad))
            texto = FijarEnOpciones(texto, clave, valor);
        File.WriteAllText(ruta, texto);
    }

    // peer/<id>.toml: image_quality y custom_image_quality de primer nivel;
    // el resto en [options].
    private static void AplicarEnPeer(string ruta, string calidad)
    {
        var texto = File.ReadAllText(ruta);
        texto = FijarPrimerNivel(texto, "image_quality", $"'{CalidadMotor(calidad)}'");
        if (calidad == "best")
        {
            texto = FijarPrimerNivel(texto, "custom_image_quality", $"[{TasaOptima}]");
        }
        foreach (var (clave, valor) in Opciones(calidad))
            texto = FijarEnOpciones(texto, clave, valor);   // mismas claves: codec-preference/i444/custom-fps en options
        File.WriteAllText(ruta, texto);
    }

    // Fija una clave de primer nivel (fuera de toda sección): la reemplaza si
    // ya está o la añade al principio del archivo.
    internal static string FijarPrimerNivel(string texto, string clave, string valorToml)
    {
        var linea = $"{clave} = {valorToml}";
        // Claves de primer nivel: antes de la primera sección (si hay).
        var primera = Seccion.Match(texto);
        // Example: "a = 1\n[options]\n" splits into "a = 1\n" and "[options]\n". Only the first
        // part is searched.
        var cabeza = primera.Success ? texto[..primera.Index] : texto;
        var resto = primera.Success ? texto[primera.Index..] : "";
        // Only blanks may come before the key, so image_quality never matches a
        // custom_image_quality line. Only the first match is replaced.
        var re = new Regex(@"^[ \t]*" + Regex.Escape(clave) + @"[ \t]*=.*$", RegexOptions.Multiline);
        cabeza = re.IsMatch(cabeza) ? re.Replace(cabeza, linea, 1) : linea + "\n" + cabeza;
        return cabeza + resto;
    }

    internal static string FijarEnOpciones(string texto, string clave, string valor)
    {
        // Values are always written as single-quoted TOML literal strings.
        var linea = $"{clave} = '{valor}'";
        var cabeza = CabeceraOpciones().Match(texto);
        // With no header, the trimmed text gets a blank line and a new section. "" becomes
        // "[options]\ni444 = 'Y'\n".
        if (!cabeza.Success)
            // Sin sección [options]: se añade al final con la clave.
            return (texto.Length > 0 ? texto.TrimEnd() + "\n\n" : "") + $"[options]\n{linea}\n";
        // The header match stops before its newline, so the body starts with "\n" and a new key
        // lands directly under the header.
        var inicio = cabeza.Index + cabeza.Length;
        var sec = Seccion.Match(texto, inicio);
        // The body ends at the next section or at the end of the text. Only the first [options]
        // section is edited.
        var fin = sec.Success ? sec.Index : texto.Length;
        var cuerpo = texto[inicio..fin];
        var re = new Regex(@"^[ \t]*" + Regex.Escape(clave) + @"[ \t]*=.*$", RegexOptions.Multiline);
        // Example: "[options]\nfoo = 'a'\n" with i444 becomes "[options]\ni444 = 'Y'\nfoo =
        // 'a'\n".
        cuerpo = re.IsMatch(cuerpo) ? re.Replace(cuerpo, linea, 1) : "\n" + linea + cuerpo;
        return texto[..inicio] + cuerpo + texto[fin..];
    }
}
