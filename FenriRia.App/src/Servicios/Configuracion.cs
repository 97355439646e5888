using System.Text.Json;

namespace FenriRia.App.Servicios;

/// <summary>Lo guardado localmente: ruta de RustDesk y servidor.</summary>
public class Configuracion
{
    public string? RutaRustDesk { get; set; }

    /// <summary>
    /// The default is this machine over plain HTTP on port 5099, used when no server is configured.
    /// </summary>
    public string Servidor { get; set; } = "http://127.0.0.1:5099";

    /// <summary>Calidad de imagen, en los nombres de RustDesk ("best", "balanced", "low").</summary>
    public string CalidadImagen { get; set; } = "best";

    /// <summary>
    /// Minutos sin actividad antes de cerrar la sesión sola; 0 la deja abierta.
    /// </summary>
    public int InactividadMinutos { get; set; } = 15;
}
