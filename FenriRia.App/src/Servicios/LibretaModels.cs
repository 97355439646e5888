using System.Text.Json.Serialization;

namespace FenriRia.App.Servicios;

/// <summary>
/// Dispositivo de la libreta, como lo entrega el servidor.
/// </summary>
public record EntradaLibretaDto(
    long Id,
    [property: JsonPropertyName("rustdesk_id")] string RustDeskId,
    string? Alias,
    [property: JsonPropertyName("grupo_id")] long? GrupoId,
    string? Grupo,
    string? Notas,
    [property: JsonPropertyName("en_linea")] bool EnLinea,
    [property: JsonPropertyName("ultima_vez")] DateTimeOffset UltimaVez,
    string? Hostname,
    [property: JsonPropertyName("sistema_operativo")] string? SistemaOperativo,
    int? Permiso,
    int? Modo,
    [property: JsonPropertyName("rotacion_pendiente")] bool RotacionPendiente,
    [property: JsonPropertyName("motor_habilitado")] bool MotorHabilitado = false,
    [property: JsonPropertyName("motor_en_linea"  )] bool MotorEnLinea   = false
);

/// <summary>Un grupo de la libreta.</summary>
public record GrupoDto(long Id, string Nombre);
