using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using FenriRia.Cripto;

namespace FenriRia.Agente;

/// <summary>
/// El canal local con la app: la tubería <see cref="CanalAgente.NombrePipe"/>, una línea JSON por petición y la
/// respuesta en otra. Atiende a varios clientes a la vez; solo los usuarios con sesión pueden leer y escribir en
/// ella, y es de SYSTEM.
/// </summary>
public sealed class CanalLocal(NucleoAgente nucleo, ILogger<CanalLocal> log) : BackgroundService
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // La primera instancia se crea con FirstPipeInstance: si otro proceso ya tiene el nombre, no se le atiende.
        bool primera = true;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(CanalAgente.NombrePipe, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | (primera ? Compat.PrimeraInstancia : PipeOptions.None), 0, 0, Seguridad());
                primera = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.LogError(e, "No se pudo abrir el canal local {Pipe}; se reintenta.", CanalAgente.NombrePipe);
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { break; }
                continue;
            }

            try { await pipe.WaitForConnectionAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }
            _ = Atender(pipe, ct);
        }
    }

    /// <summary>Una petición por conexión: la lee, mira si quien la manda es administrador y contesta.</summary>
    async Task Atender(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var lector = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var linea = await lector.ReadLineAsync(ct);
                if (linea is null) return;
                CanalAgente.Peticion? p;
                try { p = JsonSerializer.Deserialize<CanalAgente.Peticion>(linea, Json); }
                catch (JsonException) { return; }
                if (p?.Op is null) return;

                // El cliente se conecta a nivel Identification: basta para leer su token, que solo tiene el rol de
                // administrador cuando corre elevado.
                bool esAdministrador = false;
                pipe.RunAsClient(() =>
                {
                    using var quien = WindowsIdentity.GetCurrent();
                    esAdministrador = new WindowsPrincipal(quien).IsInRole(WindowsBuiltInRole.Administrator);
                });

                var r = await nucleo.Atender(p, ct, esAdministrador);
                await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(r, Json), ct);
                await pipe.WriteAsync("\n"u8.ToArray(), ct);
                await pipe.FlushAsync(ct);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
            {
                // El cliente se fue o el agente se detiene.
            }
        }
    }

    static PipeSecurity Seguridad()
    {
        var seguridad = new PipeSecurity();
        var sistema = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        seguridad.SetOwner(sistema);
        seguridad.AddAccessRule(new PipeAccessRule(sistema, PipeAccessRights.FullControl, AccessControlType.Allow));
        seguridad.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return seguridad;
    }
}
