using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Threading;
using FenriRia.App.Views;
using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// Revisa el servidor (1×6 h) y, si ve una versión más nueva FIRMADA, baja el instalador y lo abre.
public class Actualizaciones
{
    /// <summary>
    /// An assembly without a version counts as 0.0, so any valid published version is newer.
    /// </summary>
    public static Version Actual { get; } = typeof(Actualizaciones).Assembly.GetName().Version ?? new Version(0, 0);

    private readonly ApiCuentas _api;
    private readonly VigilanteConexiones _conexiones;
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromHours(6) };

    /// La última revisión dejó una versión nueva ya comprobada con su firma.
    public VersionPublicadaDto? Disponible { get; private set; }

    public event Action? Cambio;

    public Actualizaciones(ApiCuentas api, VigilanteConexiones conexiones)
    {
        _api = api;
        _conexiones = conexiones;
        _reloj.Tick += async (_, _) => await Revisar();
    }

    public async Task Iniciar()
    {
        _reloj.Start();
        await Revisar();
    }

    public async Task Revisar()
    {
        // Solo se actualiza en Windows 10 o superior.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10)) return;
        var v = await _api.VersionVigente();              // sin versión publicada: sin aviso
        if (v is null) return;
        var nueva = Cripto.Versiones.Leer(v.Version);
        if (nueva is null || nueva <= new Version(Actual.Major, Actual.Minor, Actual.Build)) return;
        byte[] firma;
        try { firma = Convert.FromBase64String(v.Firma); }  // una firma que no decodifica no se instala
        catch (FormatException) { return; }
        // The signature covers version, file name and hash together and is checked against the
        // public key built into the app, so none of them can be swapped on its own.
        if (!Cripto.Versiones.Verificar(v.Version, v.Archivo, v.Sha256, firma, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpsyyfxJHlLhiqS9e1roB7y0Mm9hWzsi+M8GagnP3E0T8unBU/KZsEDqpkV8sGaAWHiGY7jhOuIru+vexjWNBAw=="))
            return;                                         // el servidor no controla lo que corremos
        // Disponible is only set after the signature checks out.
        Disponible = v;
        Cambio?.Invoke();
    }

    /// Baja la versión anunciada, comprueba su sha256 y arranca el instalador SILENCIOSO con poderes.
    /// [progreso] avisa de cada paso (para que el aviso de la ventana pase de "Nueva versión: X" a "Instalando…").
    /// Null si salió bien; si no, el mensaje que se le enseña a la persona.
    private Task<string?>? _enCurso;   // un solo instalador a la vez: mientras corre, se devuelve el mismo

    public Task<string?> Instalar(IProgress<string>? progreso = null)
    {
        // Callers that arrive while an install is running share the same task.
        var enCurso = _enCurso;
        if (enCurso is not null && !enCurso.IsCompleted)
        { progreso?.Report("Instalando la actualización…"); return enCurso; }
        // Con una conexión abierta se pregunta antes: actualizar cierra la app y puede cortarla.
        if (_conexiones.HayConexionAbierta() && !DialogoConfirmar.Preguntar(System.Windows.Application.Current.MainWindow,
                "¿Actualizar ahora?",
                "Hay una conexión abierta en este equipo (tú controlas otro equipo o alguien está conectado a este). Al actualizar, FenriRia se cierra y la conexión se puede cortar.",
                "Actualizar ahora"))
            return Task.FromResult<string?>("Actualización pospuesta: hay una conexión abierta. Puedes actualizar al terminarla.");
        // A declined confirmation returns its message without recording a task, so a later call
        // asks again.
        return _enCurso = InstalarUnaVez(progreso);
    }

    private async Task<string?> InstalarUnaVez(IProgress<string>? progreso)
    {
        var v = Disponible;
        if (v is null) return "No hay actualización pendiente.";
        var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriRia", "actualizacion");
        Directory.CreateDirectory(carpeta);
        // Lo viejo de intentos anteriores (muchos MB) se va; si sigue abierto se queda y no choca.
        foreach (var viejo in Directory.EnumerateFiles(carpeta))
            try { File.Delete(viejo); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // GetFileName drops any folder part of the announced name, so the download stays inside
        // this folder.
        var destino = Path.Combine(carpeta, Path.GetFileName(v.Archivo));
        // Si el anterior sigue abierto y no se pudo borrar, va con otro nombre: no choca.
        if (File.Exists(destino))
            destino = Path.Combine(carpeta, Path.GetFileNameWithoutExtension(v.Archivo) + "-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
        try
        {
            progreso?.Report("Descargando la versión " + v.Version + "…");
            await _api.Descargar(v.Archivo, destino);
            progreso?.Report("Verificando…");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        { return "No se pudo descargar la actualización: " + ex.Message; }
        FileStream candado;
        // FileShare.Read lets others read but not write. The handle stays open through hashing and
        // launch, so the file that was hashed is the file that runs.
        try { candado = new FileStream(destino, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "No se pudo abrir la actualización descargada: " + ex.Message; }
        // La firma va sobre el sha256: aquí solo se comprueba que la bajada sea la versión firmada.
        await using (candado)                                           // nadie puede escribir el archivo hasta lanzar el instalador
        using (var sha = SHA256.Create())
        {
            var hash = Convert.ToHexString(await sha.ComputeHashAsync(candado));
            if (!string.Equals(hash, v.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The open handle would block the delete, so it is released first.
                await candado.DisposeAsync();
                File.Delete(destino);                               // una descarga que no coincide no se guarda
                return "La descarga no coincide con la versión firmada; no se instaló. Intenta de nuevo más tarde.";
            }
            try
            {
                // The "runas" verb needs UseShellExecute. Declining the UAC prompt surfaces as
                // Win32Exception.
                Process.Start(new ProcessStartInfo(destino)
                {
                    UseShellExecute = true,
                    Verb = "runas",                                 // UAC: el instalador corre como administrador
                    Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART"
                });
                return null;
            }
            catch (System.ComponentModel.Win32Exception)
            { return "Se canceló el permiso de administrador: la actualización no se instaló."; }
        }
    }
}
