using System.Net;

namespace FenriRia.App.Servicios;

/// <summary>Error de la API con su código HTTP, para que la UI reaccione al 401.</summary>
public class ErrorApi(HttpStatusCode estado, string mensaje) : Exception(mensaje)
{
    public HttpStatusCode Estado { get; } = estado;
}

/// <summary>Destinatario de cifrado: Huella para mostrar; PublicaCifrado cifrado.</summary>
public record DestinatarioDto(Guid Id, byte[] PublicaCifrado, string Huella);

/// <summary>Persona agregada con sus dispositivos, para elegir destinatario.</summary>
public record PersonaDto(long UsuarioId, string Nombre, List<DestinatarioDto> Dispositivos);

/// <summary>Conexión registrada. Conserva las fechas ISO para que la UI pinte el intervalo
/// con precisión de segundos en el eje del día.</summary>
public record ConexionDto(
    long Id, string RustDeskId, string Equipo,
    string? ControladorId, string? ControladorNombre,
    string? Ip, string? Pais, string? Estado, string? Ciudad, bool FueraDeJalisco,
    DateTimeOffset Inicio, DateTimeOffset? Fin)
{
    /// <summary>Fecha del listado en la zona del cliente.</summary>
    public string Fecha => Inicio.ToLocalTime().ToString("dd MMM, HH:mm");

    /// <summary>Nombre del controlador, su id o —.</summary>
    public string Quien =>
        !string.IsNullOrEmpty(ControladorNombre) ? ControladorNombre
        : ControladorId ?? "—";

    /// <summary>
    /// Skips null or empty city and state, and shows "Sin ubicación" when both are missing. The
    /// country is appended only when it is neither null nor "MX".
    /// </summary>
    public string Desde =>
        string.Join(", ", new[] { Ciudad, Estado }.Where(x => !string.IsNullOrEmpty(x)))
        is { Length: > 0 } lugar
            ? (Pais is null or "MX" ? lugar : $"{lugar} ({Pais})")
            : "Sin ubicación";

    public string Duracion
    {
        get
        {
            // A missing end time means the session is still open.
            if (Fin is null) return "En curso";
            var t = Fin.Value - Inicio;
            // Hours are truncated and only the minute component is added, so 90 min shows "1 h 30
            // min" and 26 h 5 min shows "26 h 5 min". Anything under 60 seconds shows "< 1 min".
            return t.TotalMinutes < 1 ? "< 1 min"
                : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min"
                : $"{(int)t.TotalHours} h {t.Minutes} min";
        }
    }
}

/// <summary>Usuario que puede recibir un equipo propio, como lo ve su dueño.</summary>
public record AccesoDto(long UsuarioId, string Nombre, string? Correo, int Permiso)
{
    /// <summary>Nivel con la misma palabra que le muestra al usuario.</summary>
    public string PermisoTexto => Permiso switch
    {
        1 => "Controlar",
        2 => "Dueño",
        _ => "Solo ver",
    };

    /// <summary>El dueño se conserva; a un manual se le puede quitar.</summary>
    public bool Quitable => Permiso != 2;
}
