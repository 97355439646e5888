using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using FenriRia.Cripto;
using Microsoft.Win32.SafeHandles;

namespace FenriRia.App.Servicios;

/// <summary>
/// Habla con el servicio FenriRiaAgente por una tubería con nombre: una línea JSON en UTF-8
/// por petición y la respuesta en una línea aparte. Antes de escribir nada comprueba que el
/// proceso del otro lado de la tubería es de verdad el del servicio.
/// </summary>
public class ClienteAgente
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Una petición y su respuesta, o null si el servicio no está, no es él o no responde.</summary>
    public async Task<CanalAgente.Respuesta?> Pedir(CanalAgente.Peticion p, int esperaMs = 1500)
    {
        try
        {
            // Identification lets the server see who the client is without acting as the client.
            await using var pipe = new NamedPipeClientStream(".", CanalAgente.NombrePipe, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            // Throws TimeoutException if the pipe is not there within esperaMs. That is caught
            // below as "not present".
            await pipe.ConnectAsync(esperaMs);
            // Nothing is written, not even the request, until the server process is proven to be
            // the service.
            if (!EsElAgente(pipe.SafePipeHandle)) return null;

            await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(p, Json));
            // The newline ends the request, since the service reads one line per request.
            await pipe.WriteAsync("\n"u8.ToArray());
            await pipe.FlushAsync();

            using var lector = new StreamReader(pipe, Encoding.UTF8);
            // The reply wait is capped at 60 s whatever esperaMs is. WaitAsync throws
            // TimeoutException, which is caught.
            var linea = await lector.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            // A null line means the pipe closed without an answer.
            return linea is null ? null : JsonSerializer.Deserialize<CanalAgente.Respuesta>(linea, Json);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Que la tubería tenga el nombre del servicio no prueba nada: cualquier proceso puede
    /// crearla con ese nombre. Por eso se compara el proceso servidor de la tubería con el
    /// proceso que el gestor de servicios da para el servicio.
    /// </summary>
    private static bool EsElAgente(SafePipeHandle pipe)
    {
        // A pid of 0 is treated as failure, so it can never match.
        if (!GetNamedPipeServerProcessId(pipe, out var pid) || pid == 0) return false;

        // A lookup failure or a stopped service gives 0, which never counts as a match.
        return PidDelServicio("FenriRiaAgente") is var n && n != 0 && n == pid;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? maquina, string? baseDatos, uint acceso);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint scm, string nombre, uint acceso);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint servicio, int nivel, byte[] buffer, int largo, out int necesario);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint h);

    private static uint PidDelServicio(string nombre)
    {
        var scm = OpenSCManager(null, null, 0x0001); // solo consulta
        if (scm == nint.Zero) return 0;
        try
        {
            var s = OpenService(scm, nombre, 0x0004); // SERVICE_QUERY_STATUS
            if (s == nint.Zero) return 0;
            try
            {
                var estado = new byte[36]; // SERVICE_STATUS_PROCESS: el pid es el octavo campo, a los 28
                // Level 0 asks for SERVICE_STATUS_PROCESS. The 36 bytes are its nine 4-byte
                // fields.
                return QueryServiceStatusEx(s, 0, estado, estado.Length, out _)
                    ? BinaryPrimitives.ReadUInt32LittleEndian(estado.AsSpan(28))
                    : 0;
            }
            finally { CloseServiceHandle(s); }
        }
        finally { CloseServiceHandle(scm); }
    }
}
