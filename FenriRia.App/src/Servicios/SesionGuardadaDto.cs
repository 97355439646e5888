using System.Text.Json.Serialization;

namespace FenriRia.App.Servicios;

/// <summary>
/// Sesión de ESTE usuario, tal como la entrega el servidor.
/// </summary>
public record SesionGuardadaDto(
    Guid Id,
    string Nombre,
    DateTimeOffset CreadaEn,
    DateTimeOffset? UltimoUso,
    DateTimeOffset ExpiraEn,
    bool EsEsta)
{
    /// <summary>
    /// Never-used sessions show their creation date; both convert to local time and use
    /// current-culture month names.
    /// </summary>
    public string Uso   => UltimoUso is { } u
        ? $"Último uso {u.ToLocalTime():dd MMM, HH:mm}"
        : $"Desde {CreadaEn.ToLocalTime():dd MMM}";
    public string Vence => $"Vence {ExpiraEn.ToLocalTime():dd MMM yyyy}";
}
