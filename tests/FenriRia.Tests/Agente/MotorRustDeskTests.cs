/*
 * Tests MotorRustDesk against a shell script standing in for the engine binary. Each run of the
 * script appends its arguments to a log next to it, and the tests check the parsed output or the
 * exact order of the commands. Each test instance gets its own temporary folder, which Dispose
 * deletes.
 */
using FenriRia.Agente;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenriRia.Tests.Agente;

/// <summary>Contra un guion que hace de motor: anota sus argumentos y contesta lo que la prueba le deje.</summary>
public sealed class MotorRustDeskTests : IDisposable
{
    readonly string _carpeta = Directory.CreateTempSubdirectory().FullName;
    string Ruta => Path.Combine(_carpeta, "motor");

    MotorRustDesk Motor(string cuerpo)
    {
        // "$0.log" expands to the script path plus .log, so the log lives at Ruta + ".log".
        Guion.Escribir(Ruta, "echo \"$@\" >> \"$0.log\"\n" + cuerpo);
        return new MotorRustDesk(new OpcionesAgente { RutaRustDesk = Ruta, CierreInactividadMin = 15 }, NullLogger<MotorRustDesk>.Instance);
    }

    [Fact]
    public async Task ObtenerIdTomaLaUltimaLineaYRechazaLaQueNoEsAlfanumerica()
    {
        // Output ends in \r\n lines: the id is the last non-empty line without its \r, and the
        // warning line before it is ignored.
        Assert.Equal("123456789", await Motor("printf 'aviso\\r\\n123456789\\r\\n'").ObtenerId(CancellationToken.None));
        // The last line, 12-34, has a hyphen, so the result is null even though an earlier line is
        // a valid id.
        Assert.Null(await Motor("printf '123456789\\n12-34\\n'").ObtenerId(CancellationToken.None));
        // A non-zero exit gives null even when the output holds a valid id.
        Assert.Null(await Motor("echo 123456789; exit 1").ObtenerId(CancellationToken.None));
    }

    [Fact]
    public async Task AplicarSeDetieneEnLaPrimeraOrdenRechazada()
    {
        // The script fails only when the second argument is allow-auto-disconnect, so the log
        // holds exactly the three commands up to and including the rejected one.
        var motor = Motor("[ \"$2\" = allow-auto-disconnect ] && exit 1; exit 0");

        Assert.False(await motor.Aplicar("Clave-1234", CancellationToken.None));

        Assert.Equal(["--password Clave-1234", "--option verification-method use-permanent-password",
            "--option allow-auto-disconnect Y"], File.ReadAllLines(Ruta + ".log"));
    }

    [Fact]
    public async Task AplicarPasaTodasLasOrdenesSiElMotorLasAcepta()
    {
        Assert.True(await Motor("exit 0").Aplicar("Clave-1234", CancellationToken.None));
        // CierreInactividadMin = 15 comes out as the value of the last command.
        Assert.Equal("--option auto-disconnect-timeout 15", File.ReadAllLines(Ruta + ".log")[^1]);
    }

    public void Dispose() => Directory.Delete(_carpeta, true);
}
