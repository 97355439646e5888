namespace FenriRia.Agente;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FenriRia.Cripto;

/// <summary>Habla con el servidor. Cada petición lleva un mensaje de <c>MensajesFirmados</c> firmado con la llave
/// privada de la PC y va a una ruta propia bajo <c>/v1/agente/</c>.</summary>
public class ClienteServidor
{
  /// <summary>
  /// Web defaults read camelCase JSON names, so the records below bind to the server's field names
  /// without attributes.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  private readonly TimeProvider _reloj;
  private readonly HttpClient _http;
  private readonly object _candado = new();
  private long _ultimaMarca;

  public ClienteServidor(OpcionesAgente o, TimeProvider reloj, HttpClient? http = null)
  {
    _reloj = reloj;
    _http = http ?? new HttpClient {BaseAddress=new Uri(o.Servidor), Timeout=TimeSpan.FromSeconds(20)};
  }

  /// <summary>La marca nunca se repite ni retrocede, aunque el reloj del equipo salte para atrás.</summary>
  private long Marca()
  {
    // Without the lock, two concurrent requests could get the same mark.
    lock (_candado)
    {
      // El reloj sale del TimeProvider inyectado y no de DateTime.UtcNow.
      _ultimaMarca=Math.Max(_reloj.GetUtcNow().ToUnixTimeSeconds(),_ultimaMarca+1);
      // Example: if the clock reads 1000 and the last mark was 1005, this returns 1006.
      return _ultimaMarca;
    }
  }

  /// <summary>Lo que el servidor devuelve sobre el estado de la bóveda del equipo.</summary>
  public record EstadoBoveda(int Version, int? Modo, bool RotacionPendiente, List<Faltante>? Faltantes=null,
    byte[]? Propia=null, bool Motor=false);

  public record Faltante(Guid Dispositivo, byte[] PublicaCifrado);

  public record Dueno(int VersionActual,byte[] PublicaDispositivo);

  public async Task<HttpStatusCode> Registrar(string rid, string uuid, ECDsa llave, CancellationToken ct)
  {
    // The same mark goes in both the body and the signed message. If two calls were made, the
    // signature would not match the body.
    var m=Marca();
    // The key is sent as SubjectPublicKeyInfo bytes, which JSON carries as base64. The same bytes
    // are signed.
    var pub=llave.ExportSubjectPublicKeyInfo();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/registrar",
      new {rustDeskId=rid,uuid,publica=pub,unix=m,firma=Boveda.Firmar(llave,MensajesFirmados.RegistrarAgente(rid,uuid,pub,m))},ct);
    return r.StatusCode;
  }

  /// <summary>Pregunta la identificación del equipo por su <c>uuid</c>. Si el servidor no responde bien o no la
  /// tiene, <c>null</c>.</summary>
  public async Task<string?> PedirId(string uuid, ECDsa llave, CancellationToken ct)
  {
    var m=Marca();
    var pub=llave.ExportSubjectPublicKeyInfo();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/id",
      new {uuid,publica=pub,unix=m,firma=Boveda.Firmar(llave,MensajesFirmados.IdAgente(uuid,pub,m))},ct);
    if(!r.IsSuccessStatusCode) return null;
    var respuesta=await r.Content.ReadFromJsonAsync<JsonElement>(Json,ct);
    // A missing property gives null, and so does a JSON null value.
    return respuesta.TryGetProperty("rustDeskId",out JsonElement id) ? id.GetString() : null;
  }

  public async Task<HttpStatusCode> Informar(string rid, string hostname, string usuario,
      string sistema, string version, ECDsa llave, CancellationToken ct)
  {
    var m=Marca();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/info",
      new {rustDeskId=rid,hostname,usuario,sistema,version,unix=m,
        firma=Boveda.Firmar(llave,MensajesFirmados.InfoAgente(rid,hostname,usuario,sistema,version,m))},ct);
    return r.StatusCode;
  }

  /// <summary>Si el servidor no responde bien, el estado sale <c>null</c> junto con el código.</summary>
  public async Task<(EstadoBoveda? Estado,HttpStatusCode Codigo)> Estado(string rid,ECDsa llave,CancellationToken ct)
  {
    var m=Marca();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/estado",
      new {rustDeskId=rid,unix=m,firma=Boveda.Firmar(llave,MensajesFirmados.EstadoAgente(rid,m))},ct);
    // The code is still returned on failure, so the caller can tell statuses apart.
    if(!r.IsSuccessStatusCode) return (null,r.StatusCode);
    var e=await r.Content.ReadFromJsonAsync<EstadoBoveda>(Json,ct);
    return (e,r.StatusCode);
  }

  public async Task<(HttpStatusCode,string?)> GuardarSecreto(string rid,int version,byte[] cifrado,ECDsa llave,CancellationToken ct)
  {
    var m=Marca();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/secreto",
      new {rustDeskId=rid,version,cifrado,unix=m,
        firma=Boveda.Firmar(llave,MensajesFirmados.SecretoAgente(rid,version,cifrado,m))},ct);
    // The error body is read only when the request failed.
    return (r.StatusCode,r.IsSuccessStatusCode ? null : await Error(r,ct));
  }

  public async Task<(HttpStatusCode,string?)> GuardarPropia(string rid,byte[] cifrado,ECDsa llave,CancellationToken ct)
  {
    var m=Marca();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/propia",
      new {rustDeskId=rid,cifrado,unix=m,firma=Boveda.Firmar(llave,MensajesFirmados.PropiaAgente(rid,cifrado,m))},ct);
    return (r.StatusCode,r.IsSuccessStatusCode ? null : await Error(r,ct));
  }

  public async Task<(HttpStatusCode,string?)> GuardarSobres(string rid,int version,
      IReadOnlyList<(Guid Dispositivo,byte[] Sobre)> sobres,ECDsa llave,CancellationToken ct)
  {
    var m=Marca();
    HttpResponseMessage r=await _http.PostAsJsonAsync("/v1/agente/sobres",
      new {rustDeskId=rid,version,sobres=sobres.Select(s=>new {dispositivo=s.Dispositivo,sobre=s.Sobre}),unix=m,
        firma=Boveda.Firmar(llave,MensajesFirmados.SobresAgente(rid,version,sobres,m))},ct);
    return (r.StatusCode,r.IsSuccessStatusCode ? null : await Error(r,ct));
  }

  /// <summary>Pregunta si quien entra con <c>acceso</c> es el dueño del equipo y devuelve la versión vigente junto con
  /// la llave pública de su computadora aprobada.</summary>
  public async Task<(Dueno? Dueno,string? Motivo)> VerificarDueno(string acceso,string rid,Guid dispositivo,CancellationToken ct)
  {
    // The identifier is escaped because it is placed in the path.
    using var pedidoEstado=new HttpRequestMessage(HttpMethod.Get,$"/v1/equipos/{Uri.EscapeDataString(rid)}/estado");
    pedidoEstado.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",acceso);
    HttpResponseMessage respuestaEstado=await _http.SendAsync(pedidoEstado,ct);
    // Only 401 is reported as a bad session. Any other failure is treated as an unknown machine.
    if(!respuestaEstado.IsSuccessStatusCode) return (null, respuestaEstado.StatusCode==HttpStatusCode.Unauthorized
      ? "Sesión inválida." : "El servidor no reconoce este equipo.");
    JsonElement estado=await respuestaEstado.Content.ReadFromJsonAsync<JsonElement>(Json,ct);
    // If "esDueno" is missing, GetProperty throws instead of returning a reason.
    if(!estado.GetProperty("esDueno").GetBoolean())
      return (null,"Solo el dueño del equipo puede inscribirlo.");
    using var pedidoDispositivos=new HttpRequestMessage(HttpMethod.Get,"/v1/dispositivos");
    pedidoDispositivos.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",acceso);
    HttpResponseMessage respuestaDispositivos=await _http.SendAsync(pedidoDispositivos,ct);
    if(!respuestaDispositivos.IsSuccessStatusCode) return (null,"No se pudieron leer tus computadoras.");
    var pcs=await respuestaDispositivos.Content.ReadFromJsonAsync<List<JsonElement>>(Json,ct);
    // Only an exact "Aprobado" state counts. FirstOrDefault on a struct yields a default
    // JsonElement when nothing matches.
    JsonElement pc=pcs!.FirstOrDefault(x=>x.GetProperty("id").GetGuid()==dispositivo && x.GetProperty("estado").GetString()=="Aprobado");
    // Undefined is the kind of that default element, meaning no approved match.
    if(pc.ValueKind==JsonValueKind.Undefined) return (null,"Esta computadora no está aprobada en tu cuenta.");
    // The version comes from the first response and the key from the second.
    return (new Dueno(estado.GetProperty("version").GetInt32(),pc.GetProperty("publicaCifrado").GetBytesFromBase64()),null);
  }

  /// <summary>Razón de un fallo, si el servidor dijo alguna; si no, el código de estado.</summary>
  private static async Task<string?> Error(HttpResponseMessage r,CancellationToken ct)
  {
    try
    {
      var problema=await r.Content.ReadFromJsonAsync<JsonElement>(Json,ct);
      // A JSON null "error" falls back to the status code name.
      return problema.GetProperty("error").GetString() ?? r.StatusCode.ToString();
    }
    catch(Exception)
    {
      // A body that is not JSON, or has no "error" property, ends here.
      return r.StatusCode.ToString();
    }
  }
}
