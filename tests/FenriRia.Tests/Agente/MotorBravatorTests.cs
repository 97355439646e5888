using FenriRia.Agente;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenriRia.Tests.Agente;

/// <summary>Va en la colección de las pruebas del núcleo: el cambio diario lee la ruta que deja el supervisor.</summary>
[Collection(nameof(MotorBravator))]
public class MotorBravatorTests
{
    [Fact]
    public async Task ArrancaElMotorLoVuelveAArrancarAlSalirYLoTerminaCuandoElServidorLoApaga()
    {
        var carpeta = Directory.CreateTempSubdirectory().FullName;
        var arranques = Path.Combine(carpeta, "arranques");
        var motor = Path.Combine(carpeta, "motor");
        // La primera vez sale enseguida; la segunda se queda corriendo.
        Guion.Escribir(motor, $"echo $$ >> '{arranques}'\n[ $(wc -l < '{arranques}') -gt 1 ] && exec sleep 60");
        var interruptor = new InterruptorMotor { Servidor = true };
        using var supervisor = new MotorBravator(new OpcionesAgente { MotorRuta = motor }, interruptor, NullLogger<MotorBravator>.Instance);

        await supervisor.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(await Esperar(() => Lineas(arranques).Length == 2));
            var pid = Lineas(arranques)[1];
            interruptor.Servidor = false;
            Assert.True(await Esperar(() => !Directory.Exists("/proc/" + pid)));
            Assert.Equal(2, Lineas(arranques).Length);
        }
        finally
        {
            await supervisor.StopAsync(CancellationToken.None);
            // HaySesiones busca por WMI, que aquí no hay, los procesos de la ruta del último supervisor: uno sin Motor la vacía.
            using var sinMotor = new MotorBravator(new OpcionesAgente(), interruptor, NullLogger<MotorBravator>.Instance);
            await sinMotor.StartAsync(CancellationToken.None);
            Assert.True(await Esperar(() => { try { return !MotorBravator.HaySesiones; } catch (PlatformNotSupportedException) { return false; } }));
            await sinMotor.StopAsync(CancellationToken.None);
            Directory.Delete(carpeta, true);
        }
    }

    static string[] Lineas(string archivo) => File.Exists(archivo) ? File.ReadAllLines(archivo) : [];

    /// <summary>Hasta 7 segundos: algo más que una vuelta del supervisor.</summary>
    static async Task<bool> Esperar(Func<bool> condicion)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(7); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condicion()) return true;
        return condicion();
    }
}
