using System.ComponentModel;
using System.Diagnostics;
using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// <summary>
/// El motor de escritorio remoto instalado, manejado por su línea de comandos: su ID, la contraseña permanente
/// (elevando esta misma app) y las conexiones salientes.
/// </summary>
public class RustDesk
{
    private readonly Configuracion _config;
    private readonly Preferencias? _preferencias;

    public RustDesk(Configuracion config, Preferencias? preferencias)
    {
        _config = config;
        _preferencias = preferencias;
    }

    private UbicadorMotor.Motor? Motor => UbicadorMotor.Buscar(_config.RutaRustDesk);

    public bool Instalado => Motor is not null;

    /// <summary>El ID: la última línea de <c>--get-id</c>, solo letras y cifras; si no, null.</summary>
    public async Task<string?> ObtenerId()
    {
        var (codigo, salida) = await Ejecutar("--get-id");
        return EquipoLocal.IdDeSalida(codigo, salida);
    }

    /// <summary>El mismo identificador de la máquina que el agente manda como uuid al registrarse.</summary>
    public static string? Uuid() => EquipoLocal.Uuid();

    /// <summary>El formato de las contraseñas de ayuda del agente.</summary>
    public static string GenerarContrasena() => EquipoLocal.GenerarContrasena();

    /// <summary>
    /// Fija la contraseña permanente relanzando esta app como administrador con <c>--configurar-rustdesk</c>.
    /// Falso si se negó el permiso o el motor no aceptó alguna orden.
    /// </summary>
    public async Task<bool> FijarContrasenaPermanente(string contrasena)
        => await ComoAdministrador("--configurar-rustdesk", contrasena, "10") == 0;

    /// <summary>
    /// Relanza esta app como administrador con esos argumentos y espera a que termine: su código de salida, -1 si no
    /// arrancó, o null si se negó el permiso de administrador.
    /// </summary>
    public static async Task<int?> ComoAdministrador(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return -1;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (Win32Exception) { return null; }   // el permiso de administrador se canceló
    }

    /// <summary>
    /// Ya elevado: la contraseña permanente, el acceso solo con ella y el cierre por inactividad. 0 solo si el motor
    /// aceptó todas las órdenes.
    /// </summary>
    public int ConfigurarElevado(string contrasena, int minutos)
    {
        string[][] ordenes =
        [
            ["--password", contrasena],
            ["--option", "verification-method", "use-permanent-password"],
            ["--option", "allow-auto-disconnect", "Y"],
            ["--option", "auto-disconnect-timeout", Math.Clamp(minutos, 1, 240).ToString()],
        ];
        foreach (var orden in ordenes)
        {
            var (codigo, salida) = Task.Run(() => Ejecutar(orden)).GetAwaiter().GetResult();
            if (codigo != 0) return codigo;
            if (salida.Contains("required", StringComparison.OrdinalIgnoreCase)) return 1;
        }
        return 0;
    }

    /// <summary>Abre una conexión (o la transferencia de archivos) con la calidad de imagen de las preferencias.</summary>
    public void Conectar(string id, string? contrasena, bool abrirArchivos = false)
    {
        if (Motor is not { } motor) return;
        if (_preferencias is not null) PreferenciasRustDesk.AplicarCalidad(_preferencias.CalidadImagen, id, motor.Nombre);
        var psi = new ProcessStartInfo(motor.Ruta) { UseShellExecute = false };
        psi.ArgumentList.Add(abrirArchivos ? "--file-transfer" : "--connect");
        psi.ArgumentList.Add(id.Replace(" ", ""));
        if (!string.IsNullOrEmpty(contrasena))
        {
            psi.ArgumentList.Add("--password");
            psi.ArgumentList.Add(contrasena);
        }
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Ejecuta el motor y recoge su salida, con un límite de 30 segundos.</summary>
    private async Task<(int Codigo, string Salida)> Ejecutar(params string[] args)
    {
        if (Motor is not { } motor) return (-1, "");
        var psi = new ProcessStartInfo(motor.Ruta) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p is null) return (-1, "");
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var salida = await p.StandardOutput.ReadToEndAsync(limite.Token);
            await p.WaitForExitAsync(limite.Token);
            return (p.ExitCode, salida);
        }
        catch (OperationCanceledException) { p.Kill(entireProcessTree: true); return (-1, ""); }
    }
}
