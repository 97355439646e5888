/*
 * Runs the agent as the Windows service "FenriRiaAgente", or, with the single argument
 * --borrar-datos, only deletes its data and exits with that result. Settings come from the
 * "Agente" section of agente.json under FenriRia in CommonApplicationData. Startup stops unless
 * Servidor is an absolute https address. Once the shared singletons and the four background
 * services are registered, Run blocks until the host shuts down.
 */
using FenriRia.Agente;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The argument must be exactly this one; the exit happens before any configuration is read, so no
// server setting is needed to delete data.
if (args.Length == 1 && args[0] == "--borrar-datos")
    return await Desinstalacion.BorrarDatos();

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "FenriRiaAgente");

var archivoConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenriRia", "agente.json");
// Because the file is optional, a missing file is not an error here: the bound options keep their
// defaults and the https check below stops startup.
builder.Configuration.AddJsonFile(archivoConfig, optional: true, reloadOnChange: false);

var opciones = builder.Configuration.GetSection("Agente").Get<OpcionesAgente>() ?? new OpcionesAgente();
if (!Uri.TryCreate(opciones.Servidor, UriKind.Absolute, out var servidor) || servidor.Scheme != Uri.UriSchemeHttps)
    throw new InvalidOperationException("Falta Agente:Servidor (https) en " + archivoConfig + ". El agente no arranca.");

builder.Services.AddSingleton(opciones);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<AlmacenAgente>();
builder.Services.AddSingleton<MotorRustDesk>();
builder.Services.AddSingleton<ClienteServidor>();
builder.Services.AddSingleton<NucleoAgente>();
builder.Services.AddSingleton<InterruptorMotor>();
builder.Services.AddHostedService<CanalLocal>();
builder.Services.AddHostedService<Arranque>();
builder.Services.AddHostedService<ActualizadorAgente>();
builder.Services.AddHostedService<MotorBravator>();

builder.Build().Run();
return 0;

/// <summary>Arranca el núcleo del agente y, cada minuto, sincroniza y rota la llave del equipo si toca.</summary>
internal sealed class Arranque : BackgroundService
{
    readonly NucleoAgente _nucleo;
    readonly ILogger<Arranque> _log;

    public Arranque(NucleoAgente nucleo, ILogger<Arranque> log) { _nucleo = nucleo; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // If Arrancar fails with anything other than cancellation, the error is only logged
            // and the loop below still runs.
            await _nucleo.Arrancar(ct);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            _log.LogError(e, "Error en el arranque del agente.");
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _nucleo.Sincronizar(ct);
                await _nucleo.RotarSiToca(ct);
                // If Sincronizar throws, RotarSiToca is skipped for that round and the next try
                // comes after five minutes instead of one.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                _log.LogError(e, "Error al entregar la llave del equipo.");
                try { await Task.Delay(TimeSpan.FromMinutes(5), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
