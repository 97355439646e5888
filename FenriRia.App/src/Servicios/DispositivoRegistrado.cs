using System.Text.Json.Serialization;

namespace FenriRia.App.Servicios;

/// <summary>
/// Registro de este equipo tal como lo entrega el servidor.
/// </summary>
public record DispositivoRegistrado(
    Guid Id,
    [property: JsonPropertyName("huella_hardware")] string Huella,
    string Estado,
    string? Nombre = null,
    [property: JsonPropertyName("publica_cifrado")] byte[]? PublicaCifrado = null,
    [property: JsonPropertyName("creado_en")]       DateTimeOffset? CreadoEn = null);
