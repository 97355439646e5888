using System.Diagnostics;
using System.Management;

namespace FenriRia.Agente;

/// <summary>
/// Mantiene en marcha el Motor (<see cref="OpcionesAgente.MotorRuta"/>) mientras el servidor lo tiene activado para
/// este equipo: lo arranca sin argumentos (su modo servicio), lo vuelve a arrancar si sale y lo termina cuando el
/// servidor lo apaga o el agente se detiene.
/// </summary>
public sealed class MotorBravator(OpcionesAgente opciones, InterruptorMotor interruptor, ILogger<MotorBravator> log) : BackgroundService
{
    static string? _ruta;

    /// <summary>
    /// Hay una sesión del Motor abierta: corre un proceso de su ejecutable con el argumento <c>captura</c> (el Motor
    /// lanza uno por sesión).
    /// </summary>
    public static bool HaySesiones
    {
        get
        {
            if (string.IsNullOrEmpty(_ruta)) return false;
            using var s = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE Name = '{Path.GetFileName(_ruta).Replace("'", "''")}'");
            foreach (ManagementBaseObject m in s.Get())
                using (m) if (m["CommandLine"] is string cmd && cmd.TrimEnd().EndsWith(" captura", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>La contraseña del intercambio de control vigente: una sola, la última que se pidió.</summary>
    public static class Intercambio
    {
        static volatile string? _vigente;

        public static string Nueva() => _vigente = MotorRustDesk.GenerarContrasena();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _ruta = opciones.MotorRuta;
        Process? motor = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool toca = interruptor.Servidor && File.Exists(opciones.MotorRuta);
                if (toca && motor is not { HasExited: false })
                {
                    if (motor is not null) log.LogWarning("El Motor terminó (código {Codigo}): se arranca de nuevo.", motor.ExitCode);
                    motor?.Dispose();
                    motor = null;
                    try { motor = Process.Start(new ProcessStartInfo(opciones.MotorRuta) { UseShellExecute = false }); }
                    catch (System.ComponentModel.Win32Exception e) { log.LogError(e, "No se pudo arrancar el Motor."); }
                }
                else if (!toca && motor is not null)
                {
                    Terminar(motor);
                    motor = null;
                    log.LogInformation("Motor detenido: el servidor no lo tiene activado para este equipo.");
                }
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (motor is not null) Terminar(motor);
        }
    }

    static void Terminar(Process motor)
    {
        try { if (!motor.HasExited) motor.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        motor.Dispose();
    }
}
