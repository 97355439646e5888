using System.Diagnostics;
using System.Management;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FenriRia.Cripto;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenriRia.Agente;

/// <summary>
/// Actualización automática del agente. Comprueba <c>GET /v1/version</c>; si hay una versión mayor,
/// la descarga, comprueba su SHA-256 contra la versión firmada y ejecuta su instalador en silencio
/// (<c>/VERYSILENT /AGENTE=1</c>). Antes anota en qué sesiones estaba abierta la app de la bandeja para
/// reabrirla después. Solo actualiza cuando no hay sesiones remotas y, además, en el tramo de 2:00-5:00
/// o cuando la versión lleva más de 24 horas esperando.
/// </summary>
public class ActualizadorAgente : BackgroundService
{
    readonly OpcionesAgente _op;
    readonly ILogger<ActualizadorAgente> _log;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Clave pública con la que se verifica la firma de cada versión publicada.</summary>
    const string ClavePublica = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpsyyfxJHlLhiqS9e1roB7y0Mm9hWzsi+M8GagnP3E0T8unBU/KZsEDqpkV8sGaAWHiGY7jhOuIru+vexjWNBAw==";

    /// <summary>Versión actual del agente (la de su ensamblado).</summary>
    public static Version Actual { get; } = typeof(ActualizadorAgente).Assembly.GetName().Version ?? new Version(0, 0);

    public ActualizadorAgente(OpcionesAgente o, ILogger<ActualizadorAgente> log) { _op = o; _log = log; }

    static string Carpeta => Path.Combine(AlmacenAgente.Carpeta, "actualizacion");
    static string ArchivoPendiente => Path.Combine(Carpeta, "pendiente.json");
    static string ArchivoRelanzar => Path.Combine(Carpeta, "relanzar-app.json");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // It waits 20 seconds before relaunching the tray app and cleaning up, then 10 more
            // minutes before the first server check.
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            RelanzarAppSiHaceFalta();     // si nos actualizó en desatendido, reabre la bandeja en cada sesión
            LimpiarDescargasViejas();
            if (!OperatingSystem.IsWindowsVersionAtLeast(10)) return;          // el instalador es solo de Windows
            await Task.Delay(TimeSpan.FromMinutes(10), ct);

            // MinValue forces a server check on the first pass.
            var proximaRevision = DateTimeOffset.MinValue;
            VersionPublicada? nueva = null;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Consulta al servidor como mucho cada 6 horas; entre medias reusa la última.
                    if (DateTimeOffset.UtcNow >= proximaRevision)
                    {
                        // A null result replaces any earlier version, so nothing installs until a
                        // later check returns one again. If Revisar throws, proximaRevision does
                        // not move and the check runs again on the next pass.
                        nueva = await Revisar(ct);
                        proximaRevision = DateTimeOffset.UtcNow.AddHours(6);
                    }
                    // Instala en cuanto toca y hay ventana; si no, en el siguiente paso.
                    if (nueva != null && PuedeInstalarAhora(nueva) && !Ocupado())
                        await Instalar(nueva, ct);
                }
                catch (Exception e) when (e is HttpRequestException or IOException or ManagementException or JsonException or UnauthorizedAccessException
                                              || (e is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    // A TaskCanceledException while ct is still live comes from the HttpClient
                    // timeout. Any exception outside this list leaves ExecuteAsync and ends the
                    // updater.
                    _log.LogWarning("Actualización: {Error}", e.Message);
                }
                // Installation conditions are re-evaluated every 15 minutes, even between server
                // checks.
                await Task.Delay(TimeSpan.FromMinutes(15), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Consulta la versión publicada, la verifica con la firma y la guarda como pendiente.</summary>
    async Task<VersionPublicada?> Revisar(CancellationToken ct)
    {
        using var http = new HttpClient { BaseAddress = new Uri(_op.Servidor), Timeout = TimeSpan.FromSeconds(30) };
        var r = await http.GetAsync("/v1/version", ct);
        if (!r.IsSuccessStatusCode) return null;                      // el servidor aún no tiene nada publicado
        var v = await r.Content.ReadFromJsonAsync<VersionPublicada>(Json, ct);
        if (v == null
            || !(Versiones.Leer(v.Version) is { } nuevaVersion)
            || nuevaVersion <= new Version(Actual.Major, Actual.Minor, Actual.Build)) return null;

        // La clave pública va en el código del agente: el servidor por sí solo no basta para ofrecer
        // un instalador aceptado, aunque el sha256 esté bien calculado.
        byte[] firma;
        // A malformed base64 signature is handled the same as an invalid one.
        try { firma = Convert.FromBase64String(v.Firma); }
        catch (FormatException) { return null; }
        if (!Versiones.Verificar(v.Version, v.Archivo, v.Sha256, firma, ClavePublica))
        {
            _log.LogWarning("Actualización {Version} con firma inválida: se ignora.", v.Version);
            return null;
        }
        // Los campos vienen de la red y acaban en una ruta y en una línea de comandos. No se acepta nada
        // que no sea el archivo esperado en la carpeta de actualización (defensa aparte de la firma).
        if (v.Archivo.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !v.Archivo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;

        // Only a signed version with a plain .exe name gets here. Archivo is later joined to
        // Carpeta and escaped into the download URL.
        Directory.CreateDirectory(Carpeta);
        var p = LeerPendiente();
        // The pending file is rewritten only when the version changes. Desde keeps any earlier
        // value, so the 24-hour wait counts from the first pending version seen.
        if (p?.Version != v.Version)
        {
            File.WriteAllText(ArchivoPendiente, JsonSerializer.Serialize(new Pendiente(v.Version, p?.Desde ?? DateTimeOffset.UtcNow), Json));
            _log.LogInformation("Versión nueva disponible: {Version} (esta es la {Actual}).", v.Version, Actual.ToString(3));
        }
        return v;
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as no pending version.
    /// </summary>
    static Pendiente? LeerPendiente()
    {
        try
        {
            return File.Exists(ArchivoPendiente)
                ? JsonSerializer.Deserialize<Pendiente>(File.ReadAllText(ArchivoPendiente), Json)
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    /// <summary>¿Toca instalar ya? De 2:00 a 5:00 (hora del equipo) vale siempre; fuera de ese tramo,
    /// solo si la versión lleva más de 24 horas esperando.</summary>
    static bool PuedeInstalarAhora(VersionPublicada v)
    {
        // The window uses local time and covers hours 2, 3 and 4, so 04:59 qualifies and 05:00
        // does not. The 24-hour wait is measured in UTC.
        var ahora = DateTime.Now;
        if (ahora.Hour >= 2 && ahora.Hour < 5) return true;
        // The wait only counts if the pending file names this same version.
        var p = LeerPendiente();
        return p != null && p.Version == v.Version && DateTimeOffset.UtcNow - p.Desde > TimeSpan.FromHours(24);
    }

    /// <summary>¿Hay ahora alguna sesión pasando por el agente (servicio o motor de usuario)? No actualiza encima de una.</summary>
    static bool Ocupado()
    {
        if (MotorBravator.HaySesiones) return true;
        using var s = new ManagementObjectSearcher(
            "SELECT CommandLine FROM Win32_Process WHERE Name = 'BravatorRemoto.exe' OR Name = 'rustdesk.exe'");
        // Any BravatorRemoto.exe or rustdesk.exe whose command line contains an entry of
        // ArgsOcupado counts as busy. A process with no readable command line does not.
        foreach (ManagementBaseObject m in s.Get())
            using (m) if (m["CommandLine"] is string cmd && ArgsOcupado.Any(a => cmd.Contains(a, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>Descarga la instaladora (si no está ya con el SHA-256 que toca) y la ejecuta en silencio.</summary>
    async Task Instalar(VersionPublicada v, CancellationToken ct)
    {
        var ruta = Path.Combine(Carpeta, v.Archivo);
        // An installer already present with the right hash is reused without downloading it again.
        if (!File.Exists(ruta) || !await ShaCorrecto(ruta, v.Sha256, ct))
        {
            _log.LogInformation("Descargando la versión {Version}…", v.Version);
            // Se descarga como .tmp y solo al final pasa a llamarse como el instalador; después se verifica
            // el SHA-256 y, si no coincide, se borra y no se ejecuta.
            await DescargaReanudable.Descargar(new Uri(new Uri(_op.Servidor), "/descargas/" + Uri.EscapeDataString(v.Archivo)), ruta + ".tmp", ct);
            // Overwrite replaces a leftover file with the same name that failed the hash check
            // above.
            File.Move(ruta + ".tmp", ruta, overwrite: true);
            if (!await ShaCorrecto(ruta, v.Sha256, ct))
            {
                // A mismatching file is removed so no later pass can run it.
                File.Delete(ruta);
                _log.LogWarning("La descarga de {Version} no coincide con la versión firmada: no se instala.", v.Version);
                return;
            }
        }
        // Un último vistazo justo antes de tocar el equipo: si entra alguien en estos segundos, lo deja.
        if (Ocupado()) return;

        // Antes de sustituirlo se anota en qué sesiones estaba abierta la app: al arrancar de nuevo,
        // el agente la vuelve a abrir en cada una.
        var sesiones = new List<uint>();
        // Session 0 is skipped, and each session is recorded once even with several app processes.
        using (var sp = new ManagementObjectSearcher(
            "SELECT SessionId FROM Win32_Process WHERE Name = 'FenriRia.App.exe'"))
            foreach (ManagementBaseObject m in sp.Get())
                using (m)
                    if (m["SessionId"] is uint id && id != 0 && !sesiones.Contains(id)) sesiones.Add(id);
        // This is written before the installer starts, and RelanzarAppSiHaceFalta reads it back on the
        // next start.
        File.WriteAllText(ArchivoRelanzar, JsonSerializer.Serialize(sesiones, Json));

        _log.LogInformation("Instalando la versión {Version} (desatendida).", v.Version);
        // The installer is not waited on, so the method returns as soon as it starts.
        Process.Start(new ProcessStartInfo(ruta, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /AGENTE=1") { UseShellExecute = false });
    }

    static async Task<bool> ShaCorrecto(string ruta, string sha, CancellationToken ct)
    {
        await using var f = File.OpenRead(ruta);
        var hash = await Compat.Sha256Async(f, ct);
        // ToHexString gives upper case, and case is ignored so a lower-case published hash also
        // matches.
        return string.Equals(Convert.ToHexString(hash), sha, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Limpia instaladores viejos de la carpeta de actualización y un pendiente que ya no hace falta.</summary>
    void LimpiarDescargasViejas()
    {
        try
        {
            if (!Directory.Exists(Carpeta)) return;
            // The pattern matches both installers and partial .exe.tmp downloads.
            foreach (var f in Directory.GetFiles(Carpeta, "*.exe*")) File.Delete(f);
            var p = LeerPendiente();
            // The pending record is deleted only once the running version has reached it, using
            // the same three-part comparison as Revisar.
            if (p != null && Versiones.Leer(p.Version) is { } pv
                && pv <= new Version(Actual.Major, Actual.Minor, Actual.Build))
                File.Delete(ArchivoPendiente);
        }
        catch (IOException) { }
    }

    /// <summary>Si la actualización dejó anotadas sesiones, reabre
    /// <c>FenriRia.App.exe --bandeja</c> en cada sesión que la tenía. Sin nada anotado no hace nada.</summary>
    void RelanzarAppSiHaceFalta()
    {
        if (!File.Exists(ArchivoRelanzar)) return;
        List<uint> sesiones;
        // Malformed content counts as no sessions, and the file is still deleted.
        try { sesiones = JsonSerializer.Deserialize<List<uint>>(File.ReadAllText(ArchivoRelanzar), Json) ?? []; }
        catch (JsonException) { sesiones = []; }
        // The file is deleted before launching, so the relaunch is attempted only once even if
        // some sessions fail.
        File.Delete(ArchivoRelanzar);
        // The app is looked up in the parent of the agent's folder. With BaseDirectory
        // C:\P\Agente\ the path is C:\P\FenriRia.App.exe.
        var app = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\'))!, "FenriRia.App.exe");
        if (!File.Exists(app)) return;
        foreach (var id in sesiones)
        {
            if (AbrirEnSesion(id, app, "--bandeja")) _log.LogInformation("App reabierta en la sesión {Sesion} tras la actualización.", id);
            else _log.LogWarning("No se pudo reabrir la app en la sesión {Sesion} (¿ya cerró sesión?).", id);
        }
    }

    static bool AbrirEnSesion(uint sesion, string exe, string args)
    {
        // This fails when the session has no logged-on user, for example after logoff.
        if (!WTSQueryUserToken(sesion, out var token)) return false;
        IntPtr entorno = IntPtr.Zero;
        try
        {
            // If this fails, entorno stays zero and the new process inherits the service's
            // environment.
            CreateEnvironmentBlock(out entorno, token, false);
            // The process is placed on the interactive desktop of that session, so the tray app is
            // visible to the user.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // The executable is quoted so a path with spaces is read as one argument.
            var linea = "\"" + exe + "\" " + args;
            // The block from CreateEnvironmentBlock is Unicode, and CREATE_UNICODE_ENVIRONMENT
            // declares that.
            if (!CreateProcessAsUser(token, exe, linea, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, entorno,
                    Path.GetDirectoryName(exe), ref si, out var pi)) return false;
            // Only the handles are closed, and the started app keeps running.
            CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            return true;
        }
        finally { if (entorno != IntPtr.Zero) DestroyEnvironmentBlock(entorno); CloseHandle(token); }
    }

    const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr entorno, IntPtr token, bool heredar);
    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(IntPtr entorno);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(IntPtr token, string aplicacion, string lineaComando, IntPtr atribProceso, IntPtr atribHilo,
        bool heredarHandles, uint banderas, IntPtr entorno, string carpeta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// Firma is base64 and Sha256 is hex.
    /// </summary>
    record VersionPublicada(string Version, string Archivo, string Sha256, string Firma);
    record Pendiente(string Version, DateTimeOffset Desde);

    /// <summary>Argumentos de línea de comandos que denotan una sesión en curso; no se actualiza mientras hay alguno.</summary>
    static readonly string[] ArgsOcupado = ["--cm", "--connect", "--file-transfer", "--port-forward", "--rdp", "--view-camera", "--terminal", "--play"];
}
