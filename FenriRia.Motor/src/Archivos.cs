using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using SIPSorcery.Net;
namespace FenriRia.Motor;
/// <summary>
/// Transferencia de archivos por un canal de datos (<c>archivos</c>).
/// </summary>
public sealed class Archivos : IDisposable
{
/// <summary>
/// Also bounds the numbered-name retries in Subir and Libre.
/// </summary>
const int MaxArchivosPortapapeles = 1000;
/// <summary>Tamaño de cada trozo. Muy por debajo del máximo seguro de mensaje SCTP (~256 KB).</summary>
public const int Trozo = 16 * 1024;
const long VentanaAck = 1024 * 1024;
/// <summary>Cuánto se puede mandar por delante de lo que el visor ya confirmó.</summary>
const long VentanaMax = 4 * 1024 * 1024;
/// <summary>
/// A cap per kind of entry in one listing.
/// </summary>
const int MaxEntradas = 400;
Action<object> _alVisor;
Func<RTCDataChannel?> _canal;
Func<Monitor> _monitor;
Action<string> _registro;
Action<string[], bool>? _alPortapapeles;
// --- subida en curso (visor → equipo) ---
FileStream? _subida;
string? _nombreSubida;
long _esperado, _recibido;
readonly CancellationTokenSource _fin = new();
// --- bajada en curso (equipo → visor) ---
CancellationTokenSource? _bajada;
long _confirmado;
readonly SemaphoreSlim _hayAck = new(0);
readonly object _candado = new();
/// <summary>Junta los en-conjunto de varias copias en un solo cartel.</summary>
readonly VentanaAvance _avance = new();
Aviso? _avisoSubida;
// --- pegado: en la carpeta del lote del visor ---
readonly Dictionary<string, Directo> _directos = new();

/// <summary>
/// El proceso <c>--portapapeles-promesa</c> que ofrece en el equipo lo copiado
/// en el visor (0 = ninguno).
/// </summary>
nint _promesa;

/// <summary>
/// La carpeta donde se pegó con el mouse: lo mandó la promesa, y se gasta en
/// el primer lote directo que llega. Solo se aplica si ese lote todavía no
/// tenía otra carpeta.
/// </summary>
string? _proximaCarpeta;

[DllImport("kernel32.dll")]
static extern uint WTSGetActiveConsoleSessionId();

[DllImport("wtsapi32.dll", SetLastError = true)]
static extern bool WTSQueryUserToken(uint sesion, out nint token);

[DllImport("shell32.dll")]
static extern int SHGetKnownFolderPath(ref Guid id, uint banderas, nint token, out nint ruta);

public Archivos(Action<object> alVisor, Func<RTCDataChannel?> canal, Func<Monitor> monitor, Action<string> registro,
    Action<string[], bool>? alPortapapeles = null)
{
    _alVisor = alVisor;
    _canal = canal;
    _monitor = monitor;
    _registro = registro;
    _alPortapapeles = alPortapapeles;
}

/// <summary>
/// Ofrece en el portapapeles del equipo lo copiado en el visor: lanza
/// <c>--portapapeles-promesa</c> en la sesión del usuario y, cuando ahí se
/// pega, pide los archivos al visor.
/// </summary>
void OfrecerEnEquipo(int n)
{
    void VistoLinea(string linea)
    {
        if (linea.StartsWith("registro\t", StringComparison.Ordinal))
        {
            // Drops the 9-character "registro\t" prefix.
            _registro("promesa: " + linea[9..]);
            return;
        }
        // Only lines with exactly three tab-separated fields, the first being "pegar", are acted
        // on. Anything else is ignored.
        if (linea.Split('\t') is not ["pegar", var que, var donde])
            return;
        string? carpeta = null;
        try
        {
            // Checked as the desktop user, since the folder may be visible only to its owner. An
            // empty or missing folder leaves null, and so does any failure.
            carpeta = donde.Length > 0 ? ComoUsuario(_ => Directory.Exists(donde) ? Path.GetFullPath(donde) : null) : null;
        }
        catch (Exception) { }
        _registro($"pegaron con {(que == "menu" ? "el menú" : que)} en {carpeta ?? "una ventana sin carpeta"}: se piden los archivos al visor");
        // Consumed once by CarpetaDirecta for the next direct batch.
        _proximaCarpeta = carpeta;
        _alVisor(new { t = "pegar-en-equipo" });
    }
    // Ends any earlier promise process before starting a new one. The exchange leaves 0 behind, so
    // Dispose or a later call never ends the same handle twice.
    CarpetaEnPunto.Terminar(Interlocked.Exchange(ref _promesa, 0));
    // A folder reported by the previous promise must not apply to this new copy.
    _proximaCarpeta = null;
    nint s;
    try
    {
        s = CarpetaEnPunto.LanzarLargo("--portapapeles-promesa", VistoLinea, null, null, null);
    }
    catch (Exception e)
    {
        _registro($"no se pudo ofrecer lo copiado en el portapapeles: {e.Message}");
        return;
    }
    _promesa = s;
    // A zero handle means nothing was launched because nobody is signed in.
    _registro(s == 0 ? "copiaron archivos en el visor, pero no hay nadie con sesión iniciada en Windows" : $"copiaron {n} archivo(s) en el visor: ofrecidos en el portapapeles del equipo");
}

    public void Mensaje(JsonElement m)
    {
        try
        {
            switch (m.GetProperty("t").GetString())
            {
                // --- copiados en el VISOR, para pegar EN el equipo (pull) ------
                case "portapapeles-ofrecer":
                    // A missing n counts as 0.
                    OfrecerEnEquipo(m.TryGetProperty("n", out var n) ? n.GetInt32() : 0);
                    break;
                case "listar":
                    Listar(m.TryGetProperty("ruta", out var r) ? r.GetString() ?? "" : "");
                    break;
                case "subir":
                    if (m.TryGetProperty("portapapeles", out var portaPapeles) && portaPapeles.ValueKind == JsonValueKind.String)
                    {
                        string lote = portaPapeles.GetString() ?? "";
                        SubirAlPortapapeles(lote, m.GetProperty("rel").GetString() ?? "", m.GetProperty("tamano").GetInt64(),
                            m.TryGetProperty("directo", out var directo) && directo.ValueKind == JsonValueKind.True,
                            Numeros(m));
                        break;
                    }
                    Subir(m.GetProperty("nombre").GetString() ?? "archivo", m.GetProperty("tamano").GetInt64(),
                        m.TryGetProperty("carpeta", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null,
                        m.TryGetProperty("x", out var sx) && m.TryGetProperty("y", out var sy)
                            ? (sx.GetDouble(), sy.GetDouble()) : null);
                    break;
                case "subir-cancelar":
                    CerrarSubida(true);
                    _avance.Quitar();
                    break;
                case "portapapeles-poner":
                    PonerEnPortapapeles(m.GetProperty("lote").GetString() ?? "",
                        m.GetProperty("raices").EnumerateArray().Select(static x => x.GetString() ?? "").ToArray(),
                        m.TryGetProperty("pegar", out var g) && g.ValueKind == JsonValueKind.True);
                    break;
                // --- bajada (equipo → visor) ------------------------------------
                case "bajar":
                    Bajar(m.GetProperty("ruta").GetString() ?? "", Numeros(m));
                    break;
                case "bajar-ack":
                    // The viewer reports a cumulative byte count, so the value is replaced, not
                    // added. Release wakes the sending thread if it is waiting on the window.
                    Interlocked.Exchange(ref _confirmado, m.GetProperty("bytes").GetInt64());
                    _hayAck.Release();
                    break;
                case "bajar-cancelar":
                    _bajada?.Cancel();
                    break;
            }
        }
        catch (SinUsuario)
        {
            Error("Inicia sesión en Windows en el equipo para transferir archivos.");
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Error("Orden de archivos inválida: " + e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            Error(e is UnauthorizedAccessException ? "No tienes permiso para eso en el equipo." : e.Message);
        }
    }

    void Error(string motivo)
    {
        _registro("archivos: error «" + motivo + "»");
        _alVisor(new { t = "archivos-error", motivo });
    }

    // --------------------------------------------------------- listar

    void Listar(string ruta)
    {
        if (ruta.Length == 0)
        {
            // Sin ruta: bibliotecas conocidas del usuario + unidades.
            var atajos = ComoUsuario(static token => new[]
            {
                ("Escritorio", Conocida(token, "B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
                ("Documentos", Conocida(token, "FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
                ("Descargas", Conocida(token, "374DE290-123F-4565-9164-39C4925E467B")),
            });
            var unidades = DriveInfo.GetDrives()
                .Where(static d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(static d => (d.Name, (string?)d.RootDirectory.FullName));
            _alVisor(new
            {
                t = "lista", ruta = "", padre = (string?)null,
                carpetas = atajos.Where(static x => x.Item2 is not null)
                    .Select(static x => new { n = x.Item1, ruta = x.Item2 })
                    .Concat(unidades.Select(static u => new { n = u.Name, ruta = u.Item2 })),
                archivos = Array.Empty<object>(),
            });
            return;
        }

        // Resolver y abrir el contenido como el usuario de escritorio: así se
        // ven también las carpetas que solo dan acceso a su dueño (p. ej. el
        // Escritorio del perfil).
        var completa = Path.GetFullPath(ruta);
        var (carpetas, archivos) = ComoUsuario(_ =>
        {
            var d = new DirectoryInfo(completa);
            // Los ocultos son casi todos del sistema (desktop.ini, thumbs.db,
            // System Volume Information…): el visor no los muestra.
            var carpetas = d.EnumerateDirectories()
                .Where(static x => !x.Attributes.HasFlag(FileAttributes.Hidden))
                .Take(MaxEntradas)
                .OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(static x => new { n = x.Name, ruta = x.FullName })
                .ToList();
            var archivos = d.EnumerateFiles()
                .Where(static x => !x.Attributes.HasFlag(FileAttributes.Hidden))
                .Take(MaxEntradas)
                .OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(static x => new { n = x.Name, ruta = x.FullName, tam = x.Length })
                .ToList();
            return (carpetas, archivos);
        });

        // The trailing backslash is trimmed, so "C:\Docs\" yields "C:\". For a drive root the
        // parent is null and is sent as "".
        string? padre = Path.GetDirectoryName(completa.TrimEnd('\\'));

        _alVisor(new { t = "lista", ruta = completa, padre = padre ?? "", carpetas, archivos });
    }

    // --------------------------------------------------------- subir (visor → equipo)

    /// <summary>De dónde salen los números del avance de un lote que viene numerado.</summary>
    static (int I, int N, long Total, long Antes)? Numeros(JsonElement m)
        => !m.TryGetProperty("n", out var n) || n.ValueKind != JsonValueKind.Number
            ? null
            : ((m.TryGetProperty("i", out var i) ? i.GetInt32() : 0),
               n.GetInt32(),
               (m.TryGetProperty("total", out var t) ? t.GetInt64() : 0),
               (m.TryGetProperty("antes", out var a) ? a.GetInt64() : 0));

    void Subir(string nombre, long tamano, string? carpetaPedida, (double X, double Y)? soltado)
    {
        // Any upload still in progress is closed and its partial file deleted before a new one
        // begins.
        CerrarSubida(true);
        if (tamano < 0) throw new ArgumentException("Tamaño inválido.");

        // Quitar la ruta y cualquier carácter inválido: el nombre recibido no
        // debe poder escaparse del destino.
        nombre = string.Concat(Path.GetFileName(nombre).Select(static ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
        if (nombre.Length == 0 || nombre is "." or "..") nombre = "archivo";

        var pedida = Destino(carpetaPedida, soltado);

        var (s, destino) = ComoUsuario(token =>
        {
            var carpeta = pedida is { } u && Directory.Exists(u)
                ? u : Conocida(token, "374DE290-123F-4565-9164-39C4925E467B")
                    ?? throw new IOException("No se encontró la carpeta Descargas.");
            var baseN = Path.GetFileNameWithoutExtension(nombre);
            var ext = Path.GetExtension(nombre);
            for (int i = 1; ; i++)
            {
                // CreateNew es atómico: dos recepciones simultáneas no pueden
                // "elegir" el mismo hueco libre y pisarse, como pasaba mirando
                // File.Exists antes de crear.
                string probar = Path.Combine(carpeta, i == 1 ? nombre : $"{baseN} ({i}){ext}");
                // CreateNew fails on an existing file. Only that case retries with the next
                // number, up to MaxArchivosPortapapeles tries, after which the IOException reaches
                // Mensaje. Example: if "foto.jpg" is taken, it tries "foto (2).jpg", then "foto
                // (3).jpg".
                try { return (new FileStream(probar, FileMode.CreateNew, FileAccess.Write, FileShare.None), probar); }
                catch (IOException) when (File.Exists(probar) && i < MaxArchivosPortapapeles) { }
            }
        });
        lock (_candado)
        {
            _subida = s;
            _nombreSubida = destino;
            _esperado = tamano;
            _recibido = 0;
            _avisoSubida = new Aviso("Recibir archivo", Path.GetFileName(destino), 0, 1, tamano, 0,
                Path.GetDirectoryName(destino));
        }
        _registro($"archivo entrante: {destino} ({tamano:N0} bytes)");
        // With zero bytes no data will arrive, so the empty file is closed at once.
        if (tamano == 0) Terminar();
        else _alVisor(new { t = "subir-listo" });
    }
/// <summary>
/// Dónde cae un archivo que se manda: la carpeta que pidió el visor, si pidió
/// alguna; si no, la que Explorer muestre en el punto donde se soltó
/// (<c>null</c> = Descargas).
/// </summary>
string? Destino(string? carpetaPedida, (double X, double Y)? soltado)
{
    // An explicit folder from the viewer wins over the drop point.
    if (!string.IsNullOrWhiteSpace(carpetaPedida)) return Path.GetFullPath(carpetaPedida);
    if (soltado is not (var sx, var sy)) return null;

    var monitor = _monitor();
    // Maps the normalized drop point (0..1) to pixels of the shown monitor. Example: with
    // Izquierda 1920, Ancho 1920 and sx 0.5, x is 1920 + Round(959.5) = 2880.
    int x = monitor.Izquierda + (int)Math.Round(Math.Clamp(sx, 0, 1) * (monitor.Ancho - 1));
    int y = monitor.Arriba + (int)Math.Round(Math.Clamp(sy, 0, 1) * (monitor.Alto - 1));
    try
    {
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var t))
            return null;
        using var token = new SafeAccessTokenHandle(t);
        var destino = CarpetaEnPunto.Preguntar(token, x, y);
        _registro($"soltado en ({x},{y}) → {destino ?? "Descargas"}");
        return destino;
    }
    catch (Exception e)
    {
        _registro($"no se pudo ver qué carpeta hay en ({x},{y}): {e.Message}");
        return null;
    }
}

    public void Datos(byte[] datos)
    {
        lock (_candado)
        {
            if (_subida is null) return;
            try
            {
                // No se escribe más de lo esperado.
                int parte = (int)Math.Min(datos.Length, _esperado - _recibido);
                _subida.Write(datos, 0, parte);
                _recibido += parte;
                if (_avisoSubida is { } v)
                    _avance.Avance(v.Sentido, v.Archivo, v.Antes + _recibido, Math.Max(v.Total, v.Antes + _esperado), CanceladaEnEquipo);
                // Terminar takes _candado again, which works because a C# lock is reentrant on the
                // same thread.
                if (_recibido >= _esperado) Terminar();
            }
            catch (IOException e)
            {
                CerrarSubida(true);
                _avance.Quitar();
                Error("No se pudo guardar: " + e.Message);
            }
        }
    }

    void Terminar()
    {
        lock (_candado)
        {
            var ruta = _nombreSubida;
            // Only reached with an open upload: right after one is set up, or from Datos once all
            // bytes have arrived.
            _subida!.Dispose();
            _subida = null;
            // The "done" notice appears once per batch, on its last file.
            if (_avisoSubida is { Ultimo: true } v)
                _avance.Lista(v.Carpeta is { } carpeta
                    ? $"Listo: se copió en «{NombreCarpeta(carpeta)}»"
                    : v.Sentido + " - listo", v.Archivo);
            _avisoSubida = null;
            _alVisor(new { t = "subido", nombre = Path.GetFileName(ruta), carpeta = Path.GetDirectoryName(ruta) });
        }
    }

    /// <summary>Solo el último pedazo del camino, que es lo que el usuario reconoce.</summary>
    static string NombreCarpeta(string ruta)
    {
        string quitado = Path.GetFileName(ruta.TrimEnd('\\'));
        // A drive root trims to "C:", whose name part is empty, so the full path is shown instead.
        // Example: "C:\Datos\Fotos" shows "Fotos", and "D:\" shows "D:\".
        return quitado is [_, ..] ? quitado : ruta;
    }

    /// <summary>Cancelada desde el aviso del equipo: se borra lo recibido hasta ahí.</summary>
    void CanceladaEnEquipo()
    {
        lock (_candado)
        {
            if (_subida is null) return;
            CerrarSubida(true);
        }
        _registro("copia cancelada desde el equipo");
        _alVisor(new { t = "archivos-error", motivo = "Se canceló la copia en el equipo." });
    }

    void CerrarSubida(bool borrar)
    {
        lock (_candado)
        {
            if (_subida is null) return;
            _subida.Dispose();
            _subida = null;
            _avisoSubida = null;
            // Deleted as the desktop user, who owns the file. A failed delete is ignored.
            if (borrar && _nombreSubida is not null)
            {
                try { ComoUsuario(_ => { File.Delete(_nombreSubida); return 0; }); } catch (Exception) { }
            }
        }
    }

    // --------------------------------------------------------- copiados en el equipo (push)

    /// <summary>
    /// Avisa al visor de los archivos copiados en el equipo (hasta
    /// <see cref="MaxArchivosPortapapeles"/>), cada uno con su ruta relativa,
    /// para que pueda pedirlos.
    /// </summary>
    public void AvisarCopiados(string[] rutas)
    {
        try
        {
            var (archivos, total, corte) = ComoUsuario(_ =>
            {
                var l = new List<object>();
                long t = 0;
                bool corte = false;
                void Add(FileInfo f, string rel)
                {
                    // After the 1000th file, further files are skipped and corte is set, which the
                    // viewer receives as recortado.
                    if (l.Count >= MaxArchivosPortapapeles) { corte = true; return; }
                    l.Add(new { rel, ruta = f.FullName, tam = f.Length });
                    t += f.Length;
                }
                // El orden en que se copiaron y, dentro de una carpeta, el del
                // recorrido.
                foreach (var ruta in rutas)
                {
                    if (File.Exists(ruta)) Add(new FileInfo(ruta), Path.GetFileName(ruta));
                    else if (Directory.Exists(ruta))
                    {
                        var dir = new DirectoryInfo(ruta);
                        // Sin los del sistema y sin lo inaccesible (p. ej. "System
                        // Volume Information" en la raíz de una unidad).
                        var opciones = new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.System,
                        };
                        foreach (var f in dir.EnumerateFiles("*", opciones))
                        {
                            // The relative path begins with the copied folder's own name, so the
                            // viewer can rebuild the tree. Example: folder C:\x\Fotos holding
                            // C:\x\Fotos\2\a.jpg gives "Fotos\2\a.jpg".
                            Add(f, Path.Combine(dir.Name,
                                        Path.GetRelativePath(dir.FullName, f.FullName)));
                            if (corte)
                                break; // sin cargar más rutas, que ya no se mandan
                        }
                    }
                }
                return (l, t, corte);
            });
            if (archivos.Count == 0) return;
            _registro($"copiaron {archivos.Count} archivo(s) en el equipo ({total:N0} bytes)");
            _alVisor(new { t = "portapapeles-archivos", lote = archivos, total, recortado = corte });
        }
        catch (SinUsuario)
        {
            _registro("copiaron archivos, pero no hay nadie con sesión iniciada en Windows: no se pueden traer");
        }
        catch (Exception e)
        {
            _registro("no se pudo leer lo copiado: " + e.GetType().Name + ": " + e.Message);
        }
    }

    static string CarpetaLote(SafeAccessTokenHandle token, string lote)
    {
        // The batch id becomes a folder name, so it must be 1 to 40 ASCII letters and digits. No
        // separator, dot or drive letter can get through.
        if (lote.Length > 40 || lote.Length == 0 || !lote.All(ch =>
            (ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z')))
            throw new ArgumentException("Lote inválido.");
        var dir = Conocida(token, "F1B32785-6FBA-4FCF-9D55-7B8E7F157091")
            ?? throw new IOException("No se encontró la carpeta del usuario.");
        return Path.Combine(dir, "Temp", "FenriRia", "portapapeles", lote);
    }

    /// <summary>
    /// Ruta recibida del visor → relativa segura. Cada componente se sanea:
    /// sin <c>..</c>, sin raíces absolutas y sin caracteres inválidos. Importa
    /// porque con <c>directo</c> se combina contra una carpeta real del usuario:
    /// sin esto, un mensaje malformado podía sacar el archivo de la carpeta
    /// elegida, y <c>Path.Combine</c> además se traga los componentes de en medio
    /// cuando uno es absoluto.
    /// </summary>
    static string Relativa(string rel)
    {
        // Example: "..\a/./b:" becomes "a\b_". Input made only of separators, dots or blanks
        // throws.
        var partes = rel.Split('\\', '/')
            .Select(static p => string.Concat(p.Select(static ch =>
                Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim())
            .Where(static p => p.Length > 0 && p is not "." and not "..")
            .ToArray();
        if (partes.Length == 0) throw new ArgumentException("Nombre inválido.");
        return Path.Combine(partes);
    }

    void SubirAlPortapapeles(string lote, string rel, long tamano, bool directo,
        (int I, int N, long Total, long Antes)? numeros)
    {
        CerrarSubida(true);
        if (tamano < 0) throw new ArgumentException("Tamaño inválido.");
        var relativa = Relativa(rel);
        // Only direct batches go into a user folder; the others land in the batch's temp folder.
        var dir = directo ? CarpetaDirecta(lote) : null;
        var (flujo, destino) = ComoUsuario(token =>
        {
            string ruta;
            if (dir?.Carpeta is { } carpeta)
            {
                // Cada raíz del lote se lleva un nombre libre en la carpeta, el
                // mismo para todos sus archivos.
                var partes = relativa.Split(Path.DirectorySeparatorChar);
                // The first file of each root picks its free name, and later files of the same
                // root reuse it, so the root's tree stays together. Keys ignore case, as Windows
                // names do.
                if (!dir.Raices.TryGetValue(partes[0], out var raiz))
                    dir.Raices[partes[0]] = raiz = Libre(carpeta, partes[0]);
                ruta = Path.Combine([carpeta, raiz, .. partes[1..]]);
            }
            else
            {
                ruta = Path.Combine(CarpetaLote(token, lote), relativa);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // The batch's temp folder may be overwritten on a resend, but a real user folder never
            // is: CreateNew throws IOException if the path already exists.
            return (new FileStream(ruta, dir?.Carpeta is null ? FileMode.Create : FileMode.CreateNew,
                FileAccess.Write, FileShare.Read), ruta);
        });
        lock (_candado)
        {
            _subida = flujo;
            _nombreSubida = destino;
            _esperado = tamano;
            _recibido = 0;
            _avisoSubida = new Aviso("Recibir portapapeles", Path.GetFileName(destino),
                numeros?.I ?? 0, numeros?.N ?? 1, numeros?.Total ?? tamano, numeros?.Antes ?? 0, dir?.Carpeta);
        }
        _registro($"archivo para pegar: {destino} ({tamano:N0} bytes)");
        if (tamano == 0) Terminar();
        else _alVisor(new { t = "subir-listo" });
    }

    /// <summary>
    /// Un nombre libre en la carpeta para una raíz del lote: el suyo si está
    /// libre y, si no, uno con un número, como en <see cref="Subir"/>.
    /// </summary>
    static string Libre(string carpeta, string nombre)
    {
        var baseN = Path.GetFileNameWithoutExtension(nombre);
        var ext = Path.GetExtension(nombre);
        for (int i = 1; ; i++)
        {
            var probar = i == 1 ? nombre : $"{baseN} ({i}){ext}";
            var ruta = Path.Combine(carpeta, probar);
            // && binds before ||: the name is returned when no file or folder has it, or at the
            // 1000th try even if it is taken.
            if (!File.Exists(ruta) && !Directory.Exists(ruta) || i >= MaxArchivosPortapapeles) return probar;
        }
    }

    /// <summary>
    /// La carpeta del equipo donde se guardará un lote que el visor copió: la
    /// de donde se pegó con el mouse, si la promesa la avisó; si no, la de la
    /// ventana activa; y si tampoco hay, ninguna (se pega con Ctrl+V). Se
    /// recuerda por lote.
    /// </summary>
    Directo CarpetaDirecta(string lote)
    {
        // A batch keeps the folder chosen for its first file; the choice is not repeated per file.
        if (_directos.TryGetValue(lote, out var d)) return d;
        // More than 20 remembered batches drops all of them, including any still in progress.
        if (_directos.Count > 20) _directos.Clear(); // lotes de sesiones pasadas
        // The exchange consumes the mouse-paste folder, so only the first new batch after a paste
        // uses it.
        var promesa = Interlocked.Exchange(ref _proximaCarpeta, null);
        if (promesa is not null)
        {
            _registro($"pegar: donde se pegó con el mouse → {promesa}");
            return _directos[lote] = new Directo { Carpeta = promesa };
        }
        string? carpeta = null;
        try
        {
            if (WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var t))
                using (var a = new SafeAccessTokenHandle(t))
                    carpeta = CarpetaEnPunto.PreguntarActiva(a);
            if (carpeta is not null)
            {
                string queda = carpeta;
                // The active window's folder is checked and normalized as the desktop user. A
                // missing folder leaves null.
                carpeta = ComoUsuario(_ => Directory.Exists(queda) ? Path.GetFullPath(queda) : null);
            }
        }
        catch (Exception e) { _registro("no se pudo ver la carpeta de la ventana activa: " + e.Message); carpeta = null; }
        _registro("pegar: ventana activa → " + (carpeta ?? "sin carpeta (se pega con Ctrl+V)"));
        return _directos[lote] = new Directo { Carpeta = carpeta };
    }

    /// <param name="pegar">
    /// <c>true</c> = pegar además de copiar; lo elige el visor, que conoce su
    /// propio portapapeles.
    /// </param>
    void PonerEnPortapapeles(string lote, string[] raices, bool pegar)
    {
        // Si el lote ya se guardó en una carpeta real del equipo, se avisa con
        // esas rutas.
        if (_directos.TryGetValue(lote, out var d) && d.Carpeta is { } carpeta)
        {
            // Each root goes through the same Relativa normalization used when it was stored, so
            // the key matches. Roots that never arrived are dropped.
            var archivos = ComoUsuario(a => raices.Select(r => d.Raices.TryGetValue(Relativa(r), out var nr) ? Path.Combine(carpeta, nr) : null)
                .OfType<string>().Where(static r => File.Exists(r) || Directory.Exists(r)).Distinct().ToArray());
            if (archivos.Length == 0)
            {
                Error("No llegaron los archivos para pegar.");
                return;
            }
            // La primera vez los archivos ya quedaron en la carpeta y no hace
            // falta pegarlos; si el visor lo vuelve a pedir, se pegan otra vez.
            bool primero = !d.Avisado;
            d.Avisado = true;
            _alPortapapeles?.Invoke(archivos, pegar && !primero);
            _registro($"{archivos.Length} elemento(s) copiados en {carpeta}{(primero ? "" : " (se vuelven a pegar)")}");
            _alVisor(primero
                ? new { t = "portapapeles-puesto", n = archivos.Length, pegado = true, carpeta = (string?)carpeta }
                : new { t = "portapapeles-puesto", n = archivos.Length, pegado = pegar, carpeta = (string?)null });
            return;
        }
        var rutas = ComoUsuario(a =>
        {
            var carpetaLote = CarpetaLote(a, lote);
            // Limpieza de lotes de más de un día.
            var padre = Path.GetDirectoryName(carpetaLote);
            // Batch folders created more than a day ago are deleted. One that is in use or denied
            // is skipped and left for a later pass.
            if (Directory.Exists(padre))
                foreach (var viejo in new DirectoryInfo(padre!).EnumerateDirectories()
                         .Where(x => x.CreationTimeUtc < DateTime.UtcNow.AddDays(-1)))
                {
                    try { viejo.Delete(recursive: true); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            return raices.Select(r => Path.Combine(carpetaLote, Relativa(r)))
                .Where(r => File.Exists(r) || Directory.Exists(r)).Distinct().ToArray();
        });
        if (rutas.Length == 0)
        {
            Error("No llegaron los archivos para pegar.");
            return;
        }
        _alPortapapeles?.Invoke(rutas, pegar);
        _registro($"{rutas.Length} elemento(s) listos para pegar en el equipo{(pegar ? " (se pegan)" : "")}");
        _alVisor(new { t = "portapapeles-puesto", n = rutas.Length, pegado = pegar });
    }

    // --------------------------------------------------------- bajar (equipo → visor)

    void Bajar(string ruta, (int I, int N, long Total, long Antes)? numeros = null)
    {
        // Only one download runs at a time; a new request cancels the one in progress.
        _bajada?.Cancel();
        var completa = Path.GetFullPath(ruta);
        var flujo = ComoUsuario(_ => new FileStream(completa, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // Linked to _fin so Dispose also stops the sending thread.
        var cancelar = _bajada = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
        // The previous download's acknowledged count must not count for this one.
        Interlocked.Exchange(ref _confirmado, 0);
        while (_hayAck.CurrentCount > 0) _hayAck.Wait(0); // descartar confirmaciones sobrantes
        _alVisor(new { t = "bajar-inicio", nombre = Path.GetFileName(completa), tamano = flujo.Length });
        _registro($"archivo saliente: {completa} ({flujo.Length:N0} bytes)");
        var aviso = new Aviso(numeros is null ? "Enviar archivo" : "Enviar portapapeles",
            Path.GetFileName(completa), numeros?.I ?? 0, numeros?.N ?? 1,
            numeros?.Total ?? flujo.Length, numeros?.Antes ?? 0);
        var desdeEquipo = false;
        new Thread(() =>
        {
            using var _ = flujo;
            var buffer = new byte[Trozo];
            long enviado = 0;
            try
            {
                while (flujo.Read(buffer, 0, buffer.Length) is > 0 and var leido)
                {
                    // A cancel or a newer download stops this one before its next chunk, even
                    // when the window never makes it wait.
                    cancelar.Token.ThrowIfCancellationRequested();
                    // Flow control: the sender may run at most 4 MB (VentanaMax) ahead of the last
                    // cumulative count the viewer acknowledged. Each acknowledgement wakes one
                    // wait. If none arrives within 30 s, the transfer ends with TimeoutException.
                    // Example: with 5,000,000 sent and 700,000 confirmed, the gap is 4,300,000 >
                    // 4,194,304, so it waits.
                    while (enviado - Interlocked.Read(ref _confirmado) > VentanaMax)
                        if (!_hayAck.Wait(TimeSpan.FromSeconds(30), cancelar.Token)) throw new TimeoutException();
                    var canal = _canal()
                        ?? throw new IOException("Se cerró el canal de archivos.");
                    // The buffer is refilled on the next Read, so a full chunk is sent as a copy.
                    // The range on a short last chunk already yields a new array.
                    canal.send(leido == buffer.Length ? [.. buffer] : buffer[..leido]);
                    enviado += leido;
                    _avance.Avance(aviso.Sentido, aviso.Archivo, aviso.Antes + enviado,
                        Math.Max(aviso.Total, aviso.Antes + flujo.Length), () => { desdeEquipo = true; cancelar.Cancel(); });
                }
                _alVisor(new { t = "bajar-fin" });
                if (aviso.Ultimo) _avance.Lista(aviso.Sentido + " - listo", aviso.Archivo);
            }
            catch (Exception e) when (e is OperationCanceledException or TimeoutException or IOException)
            {
                _avance.Quitar();
                // Set only by the cancel callback of the host's progress notice. It tells that
                // case apart from a viewer cancel or a closed channel.
                if (desdeEquipo)
                {
                    _registro("copia cancelada desde el equipo");
                    Error("Se canceló la copia en el equipo.");
                }
                else if (!_fin.IsCancellationRequested)
                    Error("Se interrumpió la descarga.");
            }
        })
        { IsBackground = true, Name = "bajada" }.Start();
    }

    // --------------------------------------------------------- impersonación

    /// <summary>Hace <paramref name="hacer"/> como el usuario con sesión en la consola.</summary>
    static T ComoUsuario<T>(Func<SafeAccessTokenHandle, T> hacer)
    {
        // With nobody at the console this throws SinUsuario, which Mensaje turns into a sign-in
        // message.
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var t))
            throw new SinUsuario();
        using var token = new SafeAccessTokenHandle(t);
        return WindowsIdentity.RunImpersonated(token, () => hacer(token));
    }

    /// <summary>Ruta de una carpeta conocida del usuario, o <c>null</c> si no la tiene.</summary>
    static string? Conocida(SafeAccessTokenHandle token, string id)
    {
        var guid = new Guid(id);
        // A nonzero HRESULT means the user has no such folder.
        if (SHGetKnownFolderPath(ref guid, 0, token.DangerousGetHandle(), out var ruta) != 0)
            return null;
        // The shell allocates the string with CoTaskMemAlloc, so it must be freed even if
        // conversion fails.
        try { return Marshal.PtrToStringUni(ruta); }
        finally { Marshal.FreeCoTaskMem(ruta); }
    }

    /// <summary>
    /// Lo que muestra el aviso de avance de una copia: cuál es dentro de su
    /// lote y cuánto se llevaba antes de ella.
    /// </summary>
    sealed record Aviso(string Sentido, string Nombre, int I, int N, long Total, long Antes,
        string? Carpeta = null)
    {
        /// <summary>Cómo se le nombra en el aviso: si es de varios, dice cuál.</summary>
        public string Archivo => N > 1 ? $"{Nombre} ({I + 1} de {N})" : Nombre;
        public bool Ultimo => I >= N - 1;
    }

    /// <summary>
    /// Dónde va un lote que se guarda directo en una carpeta del equipo, y si
    /// ya se avisó al visor.
    /// </summary>
    sealed class Directo
    {
        public string? Carpeta;
        public bool Avisado;
        /// <summary>
        /// Nombre con el que se llevó cada raíz del lote a la carpeta.
        /// </summary>
        public readonly Dictionary<string, string> Raices = new(StringComparer.OrdinalIgnoreCase);
    }

    sealed class SinUsuario : Exception;

    public void Dispose()
    {
        // Stops the download thread first, then deletes an unfinished upload, closes the notice
        // and ends the promise process.
        _fin.Cancel();
        CerrarSubida(true);
        _avance.Dispose();
        CarpetaEnPunto.Terminar(Interlocked.Exchange(ref _promesa, 0));
    }
}
