using System.Net.Http;
using System.Net.Http.Json;

namespace FenriRia.App.Servicios;

/// <summary>
/// La cuenta que inició sesión, con su rol.
/// </summary>
public record Yo(long Id, string Correo, string Nombre, string Rol);

/// <summary>
/// Lo que el servidor responde a cada paso de la autenticación.
/// </summary>
public record RespuestaAuth(string Paso, string? Desafio, string? Acceso, string? Renovacion,
    string? Dispositivo, string? SecretoTotp, string? UriTotp, string? Error);
