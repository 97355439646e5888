using System.Diagnostics;
using System.ServiceProcess;
using FenriRia.Cripto;

namespace FenriRia.Agente;

/// <summary>Controla el motor de escritorio local a través de su línea de comandos y de su servicio.</summary>
public class MotorRustDesk
{
    private readonly OpcionesAgente opciones;
    private readonly ILogger<MotorRustDesk> log;

    public MotorRustDesk(OpcionesAgente o, ILogger<MotorRustDesk> log)
    {
        opciones = o;
        this.log = log;
    }

    /// <summary>Dónde está el ejecutable, buscado a partir de la ruta configurada.</summary>
    public virtual string? Ruta => UbicadorMotor.Buscar(opciones.RutaRustDesk)?.Ruta;

    /// <summary>
    /// El identificador: la última línea de la salida, que debe constar solo de letras y cifras.
    /// </summary>
    public virtual async Task<string?> ObtenerId(CancellationToken ct)
    {
        var (codigo, salida) = await Ejecutar(ct, ["--get-id"]);
        return EquipoLocal.IdDeSalida(codigo, salida);
    }

    /// <summary>
    /// Contraseña permanente, cierre por inactividad y, si se configuró, servidor propio. Falla en cuanto el motor rechaza
    /// una orden o responde "required".
    /// </summary>
    public virtual async Task<bool> Aplicar(string contrasena, CancellationToken ct)
    {
        var cmds = new List<string[]>
        {
            new[] { "--password", contrasena },
            // Sin acceso por código de un solo uso: el técnico entra cuando quiera con la contraseña.
            new[] { "--option", "verification-method", "use-permanent-password" },
            // Cierre por inactividad.
            new[] { "--option", "allow-auto-disconnect", "Y" },
            new[] { "--option", "auto-disconnect-timeout", Math.Clamp(opciones.CierreInactividadMin, 1, 240).ToString() },
        };
        // Servidor propio, si se configuró.
        if (!string.IsNullOrWhiteSpace(opciones.ServidorId)) cmds.Add(new[] { "--option", "custom-rendezvous-server", opciones.ServidorId });
        if (!string.IsNullOrWhiteSpace(opciones.ServidorRelay)) cmds.Add(new[] { "--option", "relay-server", opciones.ServidorRelay });
        if (!string.IsNullOrWhiteSpace(opciones.ClaveServidor)) cmds.Add(new[] { "--option", "key", opciones.ClaveServidor });
        if (!string.IsNullOrWhiteSpace(opciones.Servidor)) cmds.Add(new[] { "--option", "api-server", opciones.Servidor });

        // Orders run in list order, so the password always goes first and a rejection leaves the
        // later options unapplied.
        foreach (var args in cmds)
        {
            var (codigo, salida) = await Ejecutar(ct, args);
            // Una orden rechazada detiene todo; la contraseña nunca se escribe en el registro.
            if (codigo != 0 || salida.Contains("required", StringComparison.OrdinalIgnoreCase))
            {
                // Only the flag and option name are logged, never a value; for the password the
                // flag alone is logged, because its second argument is the password itself.
                log.LogError("RustDesk rechazó {Opcion} (código {Codigo})", args[0] == "--password" ? "--password" : string.Join(' ', args.Take(2)), codigo);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Entrega al motor las contraseñas propias con <c>--bravator-contrasena-2</c>. Solo cuenta como aceptado si el motor
    /// termina bien y responde "Done!".
    /// </summary>
    public virtual async Task<bool> AplicarContrasenas(IReadOnlyList<string> contrasenas, CancellationToken ct)
    {
        var (codigo, salida) = await Ejecutar(ct, ["--bravator-contrasena-2", .. contrasenas]);
        if (codigo == 0 && salida.Contains("Done!", StringComparison.Ordinal)) return true;
        log.LogWarning("Bravator Remoto no aceptó la contraseña propia (código {Codigo}); ¿motor de una versión anterior?", codigo);
        return false;
    }

    /// <summary>
    /// Si el servicio del motor está detenido, lo inicia y espera hasta 30 segundos a que quede en marcha. Se prueba cada
    /// nombre de servicio hasta dar con uno que exista.
    /// </summary>
    public virtual async Task AsegurarServicio(CancellationToken ct)
    {
        foreach (var nombre in new[] { "BravatorRemoto", "RustDesk" })
        {
            // Reading Status of a service that does not exist throws InvalidOperationException, so
            // the loop moves on to the next name.
            try
            {
                using var s = new ServiceController(nombre);
                if (s.Status == ServiceControllerStatus.Stopped)
                {
                    log.LogWarning("El servicio {Servicio} estaba detenido: se inicia.", nombre);
                    s.Start();
                    // WaitForStatus blocks, so it runs on the thread pool.
                    await Task.Run(() => s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)), ct);
                }
                // Stops at the first service that exists, whether or not it had to be started.
                break;
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                log.LogError("El servicio {Servicio} no arrancó a tiempo.", nombre);
                // A timeout ends the search; the other name is not tried.
                break;
            }
        }
    }

    /// <summary>
    /// Solo la orden de la contraseña, sin el resto de la configuración.
    /// </summary>
    public async Task<bool> AplicarSoloContrasena(string contrasena, CancellationToken ct)
    {
        var (codigo, salida) = await Ejecutar(ct, ["--password", contrasena]);
        return codigo == 0 && !salida.Contains("required", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ejecuta el motor con los argumentos dados y recoge su salida, con un límite de 30 segundos.
    /// </summary>
    private async Task<(int codigo, string salida)> Ejecutar(CancellationToken ct, params string[] args)
    {
        var exe = Ruta;
        // A missing executable counts as code -1, so every caller treats it as a rejection.
        if (exe is null) return (-1, "");
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        // ArgumentList passes each element as one argument, so spaces or quotes in a password need
        // no escaping.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p is null) return (-1, "");
        using var fin = CancellationTokenSource.CreateLinkedTokenSource(ct);
        fin.CancelAfter(TimeSpan.FromSeconds(30));
        // The output is read to the end before waiting for exit, and both steps share one
        // 30-second budget that also ends when the caller cancels; then the engine is ended.
        try
        {
            var salida = await p.StandardOutput.ReadToEndAsync().WaitAsync(fin.Token);
            await p.WaitForExitAsync(fin.Token);
            return (p.ExitCode, salida);
        }
        catch (OperationCanceledException)
        {
            p.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>Cuatro grupos de cuatro letras y cifras sin caracteres ambiguos, unidos con guion.</summary>
    public static string GenerarContrasena() => EquipoLocal.GenerarContrasena();
}
