using System;
using System.Collections.Generic;

namespace FenriRia.Cripto;

/// <summary>
/// Lo que viaja por el eje local agente ↔ cliente, a través del named pipe
/// <see cref="NombrePipe"/>.
/// </summary>
public static class CanalAgente
{
    /// <summary>
    /// The agent and the client must both use this exact pipe name.
    /// </summary>
    public const string NombrePipe = "FenriRiaAgente";

    /// <summary>Máximo de contraseñas simultáneas por dispositivo.</summary>
    public const int MaxContrasenas = 3;

    /// <summary>
    /// Every field but Op defaults to null, so a request sets only what its operation needs.
    /// </summary>
    public record Peticion(
        string Op,
        string? Acceso = null,
        Guid? Dispositivo = null,
        string? Propia = null,
        string? Nombre = null
    );

    /// <summary>
    /// Nombre y fecha de creación de una contraseña de acceso, sin la clave.
    /// </summary>
    public record ContrasenaInfo(
        string Nombre,
        DateTimeOffset Creada
    );

    /// <summary>
    /// Every field but Ok has a default, so a reply carries only the fields its operation fills.
    /// </summary>
    public record Respuesta(
        bool Ok,
        string? Error = null,
        string? RustDeskId = null,
        bool Inscrito = false,
        string? Contrasena = null,
        byte[]? PublicaAgente = null,
        byte[]? Cifrado = null,
        byte[]? Sobre = null,
        int Version = 0,
        bool TienePropia = false,
        // Las contraseñas de acceso activas de este dispositivo (nombre + fecha,
        // no las claves).
        List<ContrasenaInfo>? Contrasenas = null
    );
}
