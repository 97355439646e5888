using FenriRia.App.Servicios;
using FenriRia.Cripto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenriRia.App.Views;

/// <summary>
/// El visor del escritorio remoto: un control WebView2 sirve <c>visor.html</c> desde un host virtual
/// y esta clase le entrega la conexión autorizada, la señalización, el portapapeles y los archivos.
/// </summary>
public sealed class VisorMotor : Border
{
    private const string Origen = "https://visor.bravator.local/";
    private SesionMotorDto _sesion;
    private readonly string _servidor;
    private byte[]? _clave;
    private readonly Func<Task<SesionMotorDto>>? _renovar;
    private byte[]? _claveReconexion; // copia con la que se reconecta mientras el equipo se reinicia
    private bool _iniciado, _cerrado, _reconectando;
    private ClientWebSocket? _senal;          // la señalización que se abre por cuenta de la página
    private string? _ultimoPortapapeles;      // el último texto que pasó por el portapapeles en un sentido u otro

    /// <summary>El nombre del equipo, para el registro y las capturas.</summary>
    public string Alias { get; }
    public string Estado { get; private set; } = "Conectando…";

    /// <summary>El modo del portapapeles de esta comunicación (auto, tu→equipo o equipo→tú), y la vista (original/ajustar) y la calidad elegida.</summary>
    public string ModoPortapapeles { get; private set; } = "auto";
    /// <summary>La vista del escritorio: "original" (píxel a píxel) o "ajustar" (cabe entero en la ventana).</summary>
    public string Vista { get; private set; } = "original";

    /// <summary>La calidad elegida.</summary>
    public string Calidad { get; private set; } = "auto";

    /// <summary>Las pantallas del equipo: número, tamaño y cuál es la principal.</summary>
    public IReadOnlyList<(int N, int Ancho, int Alto, bool Principal)> Monitores { get; private set; } = [];

    /// <summary>La pantalla que el equipo está mostrando ahora.</summary>
    public int MonitorActual { get; private set; } = 1;

    /// <summary>Cuándo volvió a conectarse esta sesión porque no llegaba el video.</summary>
    private readonly Queue<DateTime> _reconexionesSinVideo = new();
    public bool Conectado { get; private set; }

    /// <summary>Si la sesión ya intercambió el control del equipo. El panel lo muestra.</summary>
    public bool Intercambiado { get; private set; }
    /// <summary>Si el equipo manda sonido.</summary>
    public bool Audio { get; private set; }

    /// <summary>Si el dibujo del equipo está en modo pizarra. El panel lo muestra.</summary>
    public bool Pizarra { get; private set; }

    /// <summary>Si la pantalla del equipo está a oscuras (la usa el menú de la barra).</summary>
    public bool PantallaNegra { get; private set; }

    /// <summary>Lo que el equipo declaró de sí mismo: sistema operativo, red, discos y procesos.</summary>
    public event Action<JsonNode, JsonNode?>? InfoRecibida;

    /// <summary>El resultado del intercambio de control: estado y, si lo hay, el motivo.</summary>
    public event Action<string, string?>? Intercambio;

    /// <summary>El avance de una copia de archivos.</summary>
    public event Action<JsonNode>? ProgresoCopia;

    /// <summary>Los pasos por puntos de entrada locales hacia el equipo.</summary>
    public TunelesLocales Tuneles { get; }

    private readonly WebView2 _web = new();
    public event Action<string>? Notificar;
    public event Action? Terminada;
    public event Action? EstadoCambiado;
    private readonly CancellationTokenSource _fin = new();
    private readonly SemaphoreSlim _envio = new(1, 1);

    /// <summary>Pide a la página que recupere el control del equipo.</summary>
    public void RecuperarControl()
    {
        Orden("recuperar-control");
    }

    /// <summary>Un nombre que aún no existe en la carpeta: «nombre», «nombre (2)», «nombre (3)»…</summary>
    private static string Libre(string carpeta, string nombre)
    {
        var baseSin = Path.GetFileNameWithoutExtension(nombre);
        var ext = Path.GetExtension(nombre);
        for (int i = 1; ; i++)
        {
            // For example, "informe.pdf" becomes "informe (2).pdf", then "informe (3).pdf".
            var c = i == 1 ? nombre : $"{baseSin} ({i}){ext}";
            var ruta = Path.Combine(carpeta, c);
            // Both files and folders are checked, because a root can be either. The loop stops at
            // MaxArchivos, so it always ends.
            if ((!File.Exists(ruta) && !Directory.Exists(ruta)) || i >= MaxArchivos) return c;
        }
    }

    /// <summary>Destino relativo de uno de los del lote. Si se pega directo en una carpeta, cada raíz toma un nombre libre en ella (<see cref="_ppRaices"/>).</summary>
    private string? RelativaDestino(string carpeta, string rel)
    {
        var r = Relativa(rel);
        if (r == null) return null;
        if (!_ppDirecto) return r;
        var p = r.Split(Path.DirectorySeparatorChar);
        // The first file seen under a root picks a free name for it, and the later files of that
        // root reuse that name. For example, if "fotos" already exists, "fotos\a.jpg" and
        // "fotos\b.jpg" both land under "fotos (2)".
        if (!_ppRaices.TryGetValue(p[0], out var propia)) _ppRaices[p[0]] = propia = Libre(carpeta, p[0]);
        p[0] = propia;
        return Path.Combine(p);
    }

    /// <summary>Sigue escribiendo un trozo en el archivo que le toca.</summary>
    private void EscribirTrozo(int i, string datos)
    {
        // Out-of-range indexes, or chunks with no batch in progress, are ignored.
        if (_ppCarpeta is not { } carpeta || i < 0 || i >= _ppRels.Length) return;
        try
        {
            if (_ppFlujoI != i)
            {
                _ppFlujo?.Dispose();
                // The field is cleared before Abrir runs, so if Abrir throws, the disposed stream
                // is no longer referenced and the next chunk tries again.
                _ppFlujo = null;
                _ppFlujo = Abrir(carpeta, i);
                _ppFlujoI = i;
            }
            if (_ppFlujo is null) return;
            var bytes = Convert.FromBase64String(datos);
            _ppFlujo.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Registro("no se pudo escribir lo copiado: " + ex.Message);
            PonerEstado("No se pudieron copiar los archivos del equipo: " + ex.Message);
            Decir(new JsonObject { ["tipo"] = "orden", ["nombre"] = "cancelar-copia" });
            CancelarPp();
        }
    }

    /// <summary>Abre el archivo del lote dentro de su carpeta; nada que se salga de ella.</summary>
    private FileStream? Abrir(string carpeta, int i)
    {
        var rel = RelativaDestino(carpeta, _ppRels[i]);
        if (rel is null) return null;
        var ruta = Path.GetFullPath(Path.Combine(carpeta, rel));
        // The prefix check adds a trailing separator so that a sibling folder sharing the same
        // start does not pass. For example, with carpeta "C:\A", the path "C:\AB\x" is refused
        // while "C:\A\x" is accepted.
        if (!ruta.StartsWith(carpeta.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // A batch pasted straight into a local folder opens with CreateNew, so a file that already
        // exists there is never overwritten: the open throws IOException instead. The temporary
        // folder is new for each batch and uses Create.
        return new FileStream(ruta, _ppDirecto ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
    }

    /// <summary>Ese archivo está completo: se cierra (o se crea vacío si no trajo trozos) y se mira si el lote terminó.</summary>
    private void TerminarArchivo(int i)
    {
        if (_ppCarpeta is not { } carpeta || i < 0 || i >= _ppRels.Length) return;
        try
        {
            // A file that got no chunks was never opened. Opening and disposing it here leaves it
            // created, with zero bytes.
            if (_ppFlujoI == i) _ppFlujo?.Dispose();
            else Abrir(carpeta, i)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro("no se pudo cerrar lo copiado: " + ex.Message);
        }
        _ppFlujo = null;
        _ppFlujoI = -1;
        // The count goes down even when closing failed. PonerArchivos needs both this count at
        // zero and "pp-listo", and those two can arrive in either order.
        _ppPendientes--;
        PonerArchivos();
    }

    /// <summary>El lote se cortó: se cierra lo abierto y se borra lo que se había traído.</summary>
    private void CancelarPp()
    {
        try { _ppFlujo?.Dispose(); } catch (IOException) { }
        _ppFlujo = null;
        _ppFlujoI = -1;
        _ppLote = null;
        var carpeta = _ppCarpeta;
        if (carpeta is not null && _ppDirecto)
        {
            // Only the roots this batch named are deleted, never other items in the user's folder.
            foreach (var ruta in _ppRaices.Values.Select(r => Path.Combine(carpeta, r)))
            {
                try
                {
                    if (File.Exists(ruta)) File.Delete(ruta);
                    else if (Directory.Exists(ruta)) Directory.Delete(ruta, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        else if (_ppCarpeta is { } temporal)
        {
            // A temporary batch deletes its whole folder.
            try { Directory.Delete(temporal, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        _ppCarpeta = null;
        _ppDirecto = false;
        _ppRaices.Clear();
    }

    /// <summary>La parte resuelta en el disco de aquí: quita raíces (C:\...) y nombres que Windows no deja crear; null si no queda nada.</summary>
    private static string? Relativa(string rel)
    {
        var malos = Path.GetInvalidFileNameChars();
        // Each segment has invalid characters replaced by '_' and is trimmed. Empty segments, "."
        // and ".." are dropped. For example, "C:\..\docs/ a.txt " becomes "C_\docs\a.txt", so a
        // drive prefix turns into an ordinary folder name.
        var partes = rel.Split('\\', '/').Select(p => new string(p.Select(ch => malos.Contains(ch) ? '_' : ch).ToArray()).Trim()).Where(p => p.Length > 0 && p is not "." and not "..").ToArray();
        return partes.Length == 0 ? null : Path.Combine(partes);
    }

    /// <summary>La firma de un conjunto de rutas: las mismas rutas dan la misma firma, en cualquier orden.</summary>
    private static string Firma(IEnumerable<string> rutas) =>
        string.Join("|", rutas.Select(r => r.TrimEnd('\\').ToUpperInvariant()).OrderBy(r => r, StringComparer.Ordinal));

    /// <summary>Borra las carpetas temporales del portapapeles de más de un día.</summary>
    private static void LimpiarViejos()
    {
        try
        {
            var carpeta = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "FenriRia", "portapapeles"));
            if (!carpeta.Exists) return;
            foreach (var d in carpeta.EnumerateDirectories().Where(d => d.CreationTimeUtc < DateTime.UtcNow.AddDays(-1)))
                try { d.Delete(true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Manda al visor los manejadores de archivo de <b>estas</b> rutas, salvo que sean las mismas
    /// que la última vez. Las carpetas entran con todo su contenido, hasta el techo del lote.
    /// </summary>
    private void EnviarArchivos(string[] rutas)
    {
        var firma = Firma(rutas);
        // The same set of paths is not sent twice. Every place that sees the clipboard change
        // resets _ultimosArchivos to null so the set can go out again.
        if (firma == _ultimosArchivos) return;
        _ultimosArchivos = firma;
        var archivos = new List<(string Ruta, string Rel)>();
        foreach (var r in rutas)
        {
            if (File.Exists(r)) archivos.Add((r, Path.GetFileName(r)));
            else if (Directory.Exists(r))
            {
                var raiz = new DirectoryInfo(r);
                var op = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
                // Take counts what was already collected from earlier roots, so the total across
                // all roots never exceeds MaxArchivos.
                foreach (var f in raiz.EnumerateFiles("*", op).Take(MaxArchivos - archivos.Count))
                    archivos.Add((f.FullName, Path.Combine(raiz.Name, Path.GetRelativePath(raiz.FullName, f.FullName))));
            }
            if (archivos.Count >= MaxArchivos) break;
        }
        if (archivos.Count == 0 || _web.CoreWebView2 is not { } core) return;
        // Los manejadores de archivo pasan al proceso del visor junto con el mensaje.
        try
        {
            var manejadores = archivos.Select(x => (object)core.Environment.CreateWebFileSystemFileHandle(x.Ruta, CoreWebView2FileSystemHandlePermission.ReadOnly)).ToList();
            var msg = new JsonObject
            {
                ["tipo"] = "archivos-locales",
                ["rels"] = new JsonArray(archivos.Select(x => (JsonNode?)x.Rel).ToArray())
            };
            core.PostWebMessageAsJson(msg.ToJsonString(), manejadores);
        }
        catch (Exception ex)
        {
            // Lo que no llegue, con el botón de archivos.
            _ultimosArchivos = null;
            PonerEstado("No se pudieron pasar los archivos copiados al visor (" + ex.GetType().Name + "). Usa el botón de archivos.");
        }
    }

    /// <summary>
    /// El intercambio de control hecho en el visor: se pide al servicio de esta computadora su
    /// contraseña temporal y su id, se pide al servidor una sesión hacia ese id y se le pasa a la
    /// página con la clave derivada. Devuelve <c>null</c> si se mandó, o el motivo si no se pudo.
    /// </summary>
    public async Task<string?> IntercambiarControl()
    {
        var r = await App.Servicios.GetRequiredService<ClienteAgente>().Pedir(new CanalAgente.Peticion("intercambio"), 1500);
        if (r is null || !r.Ok || r.Contrasena is not { } temporal || r.RustDeskId is not { } rid)
            return r?.Error ?? "No se pudo hablar con el servicio de FenriRia de esta computadora.";
        SesionMotorDto s;
        try { s = await App.Servicios.GetRequiredService<ApiCuentas>().SesionMotor(rid); }
        catch (ErrorApi e) { return e.Message; }
        catch (HttpRequestException) { return "No se pudo conectar con el servidor."; }
        var clave = await Task.Run(() => AutorizacionMotor.Clave(temporal, rid));
        Orden("intercambiar", new JsonObject
        {
            ["servidor"] = _servidor,
            ["sesion"] = s.Sesion.ToString(),
            ["ticket"] = s.Ticket,
            ["ice"] = JsonNode.Parse(s.Ice.GetRawText()),
            ["expira"] = s.Expira.ToString("O"),
            // En base64, igual que la clave al conectar.
            ["clave"] = Convert.ToBase64String(clave),
            ["nombre"] = Environment.MachineName
        });
        // The derived key is zeroed once it has been written into the message.
        CryptographicOperations.ZeroMemory(clave);
        Registro("intercambio de control: datos enviados al equipo");
        return null;         // null = se le pidió; ahora manda la página
    }

    public VisorMotor(string alias, SesionMotorDto sesion, string servidor, byte[] clave, Func<Task<SesionMotorDto>>? renovar = null)
    {
        Alias = alias;
        _sesion = sesion;
        _servidor = servidor;
        _clave = clave;
        _renovar = renovar;
        Tuneles = new TunelesLocales(
            (nombre, valor) => Orden(nombre, valor),
            t => Registro(t),
            Dispatcher);
        // Si el equipo se reinicia al recibir una instalación o aplicar una
        // actualización, la sesión se cae a mitad: el ticket es de un solo uso,
        // así que volver a entrar es pedir una sesión nueva. Guardamos copia de
        // la clave, porque la original se borra en cuanto se usa.
        if (renovar != null) _claveReconexion = (byte[])clave.Clone();

        // Fondo negro → bandas oscuras alrededor de la imagen.
        Background = Brushes.Black;
        Child = _web;

        // Cuando el control esté vivo en la ventana, levantamos la página.
        Loaded += async (_, _) => await Iniciar();
    }

    /// <summary>Registro del visor, en su propio archivo; al pasar de 1 MB se rota.</summary>
    private void Registro(string texto) => Servicios.Registro.Escribir($"[{Alias}] {texto}", "visor.log");

    private void PonerEstado(string texto)
    {
        // Only changes are logged, but listeners are notified every time.
        if (texto != Estado) Registro("estado: " + texto);
        Estado = texto;
        EstadoCambiado?.Invoke();
    }

    private async Task Iniciar()
    {
        // Loaded can fire more than once, for example when the control is moved to another window.
        // The environment is created only once.
        if (_iniciado) return;
        _iniciado = true;

        try
        {
            var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriRia", "WebView2");
            var opciones = new CoreWebView2EnvironmentOptions(
                // Sin superposiciones de video por composición directa, y sin ocultar los
                // candidatos locales de WebRTC tras nombres mDNS.
                "--disable-direct-composition-video-overlays --disable-features=WebRtcHideLocalIpsWithMdns",
                null, null, false, null);
            var entorno = await CoreWebView2Environment.CreateAsync(null, carpeta, opciones);
            await _web.EnsureCoreWebView2Async(entorno);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException)
        {
            PonerEstado("Falta el componente WebView2 de Microsoft Edge en esta computadora.");
            return;
        }

        var core = _web.CoreWebView2;

        // Ajustes del control: sin DevTools, sin clic derecho, zoom con la rueda libre para la página,
        // sin barras de estado ni accesos del navegador.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // Nada de pasear fuera del host virtual que servimos.
        core.AddWebResourceRequestedFilter($"{Origen}*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Servir;
        core.NavigationStarting += (_, e) =>
        {
            // Only the virtual host and its own blob URLs may be navigated to. Anything else is
            // cancelled.
            if (!e.Uri.StartsWith(Origen, StringComparison.Ordinal) &&
                !e.Uri.StartsWith($"blob:{Origen}", StringComparison.Ordinal))
                e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;          // sin ventanas emergentes
        core.DownloadStarting += Descarga;

        // El canal de mensajes con la página.
        core.WebMessageReceived += Mensaje;

        // Con varios certificados no nos debe preguntar cuál usar.
        core.ClientCertificateRequested += (_, e) => { e.SelectedCertificate = null; e.Handled = true; };

        // Si el proceso del navegador se cae, que quede en el registro.
        core.ProcessFailed += (_, e) =>
        {
            Registro($"WebView2 falló: {e.ProcessFailedKind} {e.Reason}");
            PonerEstado($"El visor se detuvo ({e.ProcessFailedKind}).");
        };

        Registro("WebView2 " + core.Environment.BrowserVersionString);
        core.Navigate($"{Origen}visor.html");
    }

    /// <summary>Sirve los archivos del visor, incrustados en el ensamblado, desde el host virtual.</summary>
    private void Servir(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var ruta = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        var tipo = Path.GetExtension(ruta) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js"   => "text/javascript; charset=utf-8",
            ".css"  => "text/css; charset=utf-8",
            _       => null
        };
        // Only .html, .js and .css are looked up among the embedded resources. Any other path gets
        // a 404.
        var datos = tipo is null ? null : GetType().Assembly.GetManifestResourceStream("visor/" + ruta);
        e.Response = datos is null
            ? _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "No encontrado", "")
            : _web.CoreWebView2.Environment.CreateWebResourceResponse(datos, 200, "OK",
                $"Content-Type: {tipo}\r\nCache-Control: no-store");
    }

    private void Mensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is not the virtual host are dropped before parsing.
        if (!e.Source.StartsWith(Origen, StringComparison.Ordinal)) return;   // mensaje de otro origen: fuera
        JsonNode? m;
        try { m = JsonNode.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }

        switch (m?["tipo"]?.GetValue<string>())
        {
            case "listo":
                // La clave es de una sola vez: se usa al conectar y se borra.
                if (_clave is not null) { MandarConectar(_clave); CryptographicOperations.ZeroMemory(_clave); _clave = null; }
                break;

            case "diag":   // qué ve el visor (mouse = vista bajo el ratón, enviados = órdenes que salieron, cuadros = fps)
                Registro($"diagnóstico: mouse sobre la página {m["mouse"]}, órdenes enviadas {m["enviados"]}, cuadros/s {m["cuadros"]}, pintados (total) {m["pintados"]}, " +
                    $"canal {m["canal"]}, conexión {m["conexion"]}, enfoque {m["enfoque"]}, ventana activa {Window.GetWindow(this)?.IsActive}, " +
                    $"teclas vistas {m["teclas"]}, última especial {m["ultimaTecla"]}, " +
                    $"paquetes perdidos {m["perdidos"]}, pidió reenviar {m["nacks"]}, pidió cuadro completo {m["plis"]}, " +
                    $"ruta {m["ruta"]} (host = red local, srflx/prflx = directa por internet, relay = relevo), ida y vuelta {m["rtt"]} ms");
                break;

            case "registro":   // que el registro de la página también quede en el del visor
                var textoReg = m["texto"]?.GetValue<string>();
                // Page log lines over 500 characters are not written.
                if (textoReg is null || textoReg.Length > 500) break;
                Registro(textoReg);
                break;

            case "error-js":   // excepciones que la página no se puede tragar en silencio
                Registro("error en la página: " + m["texto"]);
                break;

            case "conectado":
                Registro("conectado");
                Conectado = true;
                PonerEstado("Conectado");
                break;

            case "monitores":  // el equipo anuncia sus pantallas y cuál muestra
                if (m["lista"] is not JsonArray ml) break;
                Monitores = [.. ml.Select(x => (N: x?["n"]?.GetValue<int>() ?? 0, Ancho: x?["ancho"]?.GetValue<int>() ?? 0,
                    Alto: x?["alto"]?.GetValue<int>() ?? 0, Principal: x?["principal"]?.GetValue<bool>() ?? false))];
                // Defaults to monitor 1 when the message does not say.
                MonitorActual = m["actual"]?.GetValue<int>() ?? 1;
                EstadoCambiado?.Invoke(); break;

            case "audio":        // si el equipo manda sonido
                Audio = m["on"]?.GetValue<bool>() ?? false;
                EstadoCambiado?.Invoke(); break;

            case "pizarra":      // modo pizarra del equipo
                Pizarra = m["on"]?.GetValue<bool>() ?? false;
                EstadoCambiado?.Invoke(); break;

            case "modos":        // el modo de portapapeles, la vista y la calidad llegan juntos, en un mismo mensaje
                // A field missing from the message keeps its previous value.
                ModoPortapapeles = m["portapapeles"]?.GetValue<string>() ?? ModoPortapapeles;
                Vista = m["vista"]?.GetValue<string>() ?? Vista;
                Calidad = m["calidad"]?.GetValue<string>() ?? Calidad;
                EstadoCambiado?.Invoke();  break;

            case "pantalla-negra":   // ¿sigue a oscuras el equipo? (lo mira el menú de la barra)
                PantallaNegra = m["on"]?.GetValue<bool>() ?? false;
                EstadoCambiado?.Invoke();  break;

            case "info":         // sistema operativo, red, discos y procesos del equipo (lo pide la barra)
                if (m["datos"] is not { } datos) break;
                InfoRecibida?.Invoke(datos, m["cifras"]);
                break;

            case "reiniciando":  // el equipo se está reiniciando: no es una pérdida
                _ = Reconectar();
                break;

            case "sin-video":   // se conectó pero no llega imagen: mismo regreso que el reinicio, contado
                _ = ReconectarSinVideo();
                break;

            case "senal-abrir": _ = AbrirSenal(); break;
            case "senal":
                // Signalling text over 65536 characters is not relayed.
                if (m["datos"]?.GetValue<string>() is not { Length: <= 65536 } senal) break;
                _ = EnviarSenal(senal);
                break;
            case "senal-cerrar": CerrarSenal(); break;

            case "estado":
                PonerEstado(m["texto"]?.GetValue<string>() ?? ""); break;

            case "colgado":
                Registro("desconectado");
                var estabaConectado = Conectado;
                Conectado = false;
                PantallaNegra = false;
                CancelarPp();
                Tuneles.CerrarTodo();
                PonerEstado("Desconectado");
                // Durante una reconexión, o si esta ventana ya se cerró, no se avisa del final.
                if (estabaConectado && !_reconectando && !_cerrado) Terminada?.Invoke();
                break;

            case "pp-inicio":      // el equipo empieza a copiar: se prepara dónde va a crecer
                // Límites antes de tocar nada: un lote que rebose no pasa.
                if (m["rels"] is not JsonArray rels || rels.Count <= 0 || rels.Count > MaxArchivos) break;
                if (m["lote"]?.GetValue<string>() is not { Length: > 0 and <= 64 } lote) break;
                IniciarPp(lote, rels.Select(r => r?.GetValue<string>() ?? "").ToArray(), m["total"]?.GetValue<long>() ?? 0);
                break;

            case "tunel": Tuneles.AlEvento(m); break;          // el equipo cuenta algo de un paso por un punto de entrada
                case "intercambio":
                    if (m["estado"]?.GetValue<string>() is not { } est) break;
                    // Only "ok" counts as exchanged. Any other state clears the flag.
                    Intercambiado = est == "ok";
                    Registro("intercambio de control: " + est + (m["motivo"]?.GetValue<string>() is { } mm ? " (" + mm + ")" : ""));
                    Intercambio?.Invoke(est, m["motivo"]?.GetValue<string>());
                    break;

                // Lo último que se pasó ya no vale: la próxima vez se vuelve a mandar.
                case "pp-olvidar": _ultimosArchivos = null; break;
                case "pp-ofrecer":     // el equipo copió archivos: se ofrecen en el portapapeles de aquí
                    if (m["id"]?.GetValue<string>() is not { Length: > 0 and <= 64 } pid) break;
                    OfrecerPp(pid, m["n"]?.GetValue<int>() ?? 0);
                    break;

                case "pp-trozo":       // un trozo del archivo que se está recibiendo (o de uno siguiente)
                    // Chunks from any other batch, or arriving after a cancel (when _ppLote is
                    // null), are ignored.
                    if (m["lote"]?.GetValue<string>() != _ppLote || _ppLote is null) break;
                    EscribirTrozo(m["i"]?.GetValue<int>() ?? -1, m["datos"]?.GetValue<string>() ?? "");
                    break;

                case "pp-fin":         // ese archivo está completo
                    if (m["lote"]?.GetValue<string>() != _ppLote || _ppLote is null) break;
                    TerminarArchivo(m["i"]?.GetValue<int>() ?? -1);
                    break;

                case "progreso":   // el avance de la copia: el centro lo muestra
                    ProgresoCopia?.Invoke(m!);
                    break;

                case "pp-cancelar":    // se quedó a medias: lo que se había traído, fuera
                    CancelarPp();
                    break;

                case "pp-listo":       // terminó de mandar y no se ha perdido nada
                    _ppListo = true;
                    PonerArchivos();
                    break;

                case "portapapeles":
                    // Same 60000-character limit as outgoing text. Storing the text stops
                    // EnviarPortapapeles from sending it straight back.
                    if (m["texto"]?.GetValue<string>() is { Length: > 0 and <= 60000 } t)
                    {
                        _ultimoPortapapeles = t;
                        _ultimosArchivos = null;
                        Servicios.Portapapeles.Copiar(t);
                    }
                    break;
        }
    }

    private void Descarga(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Lo único que entra por descarga es la captura: se guarda en Imágenes y se avisa.
        if (!Path.GetFileName(e.ResultFilePath).StartsWith("bravator-captura", StringComparison.OrdinalIgnoreCase)) return;
        GuardarCaptura(e);
    }

    private bool _ppDirecto;          // el lote se pega en una carpeta de aquí en vez de en una temporal
    private Dictionary<string, string> _ppRaices = new(StringComparer.OrdinalIgnoreCase);         // raíz del lote pegado directo → el nombre libre que tomó en la carpeta
    private string? _ppCarpeta;       // adónde va cayendo lo que llega
    private string? _ppLote;          // su misma etiqueta
    private string[] _ppRels = [];    // lo que va a traer, para poder quitarlo si se corta
    private FileStream? _ppFlujo;     // el archivo que se está rellenando ahora mismo
    private int _ppFlujoI = -1;       // de cuál es ese archivo
    private int _ppPendientes;        // cuántos faltan por terminar
    private bool _ppListo;            // ya mandó todo y no se ha perdido nada por el camino
    private PromesaPortapapeles? _promesa; // la oferta de archivos del equipo en el portapapeles de aquí
    private const int MaxArchivos = 1000;      // techo del lote
    private string? _ppDestino;       // carpeta local elegida para el próximo pegado del equipo
    private string? _ultimosArchivos; // la firma de los últimos archivos que pasaron por el portapapeles

    /// <summary>Reserva el lote: carpeta, y comprueba que cabe antes de empezar a escribir.</summary>
    private void IniciarPp(string lote, string[] rels, long total)
    {
        // A new batch first discards any unfinished one, deleting what it had brought.
        CancelarPp();
        LimpiarViejos();
        var destino = _ppDestino;
        // The chosen folder is used by one batch only. Later batches fall back to a temporary
        // folder until another paste picks a folder.
        _ppDestino = null;
        // Directa si se pegó en una carpeta de aquí; si no, una carpeta temporal para ponerlos en el portapapeles.
        var carpeta = destino ?? Path.Combine(Path.GetTempPath(), "FenriRia", "portapapeles", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        try
        {
            var libre = new DriveInfo(Path.GetPathRoot(carpeta)!).AvailableFreeSpace;
            // The margin is 200 << 20 = 209,715,200 bytes. For example, a 1 GB batch needs about
            // 1.2 GB free. A total of 0 skips the check.
            if (total > 0 && libre < total + (200L << 20))
            {
                PonerEstado($"No hay espacio en el disco para traer lo copiado ({total / 1048576.0:N0} MB).");
                Decir(new JsonObject { ["tipo"] = "orden", ["nombre"] = "cancelar-copia" });
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        _ppCarpeta = carpeta; _ppDirecto = destino is not null; _ppRaices.Clear(); _ppLote = lote; _ppRels = rels; _ppPendientes = rels.Length; _ppListo = false;
        _ultimosArchivos = null;           // el portapapeles va a cambiar: la firma anterior ya no vale
        Registro($"copiado en el equipo: {rels.Length} archivo(s), {total:N0} bytes");
        // The clipboard is emptied only for the temporary route, so older content is not pasted
        // while the files are still arriving.
        if (!_ppDirecto && !Servicios.Portapapeles.Vaciar())
            Registro("no se pudo vaciar el portapapeles");
    }

    /// <summary>El equipo copió archivos: se ofrecen en el portapapeles de aquí y se traen al pegarlos.</summary>
    private void OfrecerPp(string id, int n)
    {
        _promesa ??= new PromesaPortapapeles { Registro = Registro };
        _ultimosArchivos = null;                // el portapapeles va a cambiar: esa firma ya no está
        if (!_promesa.Ofrecer(v => AlPegar(id, n, v)))
        {
            PonerEstado("El portapapeles está ocupado por otro programa: intenta de nuevo.");
            return;
        }
        Registro($"copiaron {n} archivo(s) en el equipo: se traen al pegarlos aquí");
    }

    /// <summary>Al pegarlos, la ventana al frente. Carpeta de aquí: se piden para ella; otra cosa, se siguen ofreciendo.</summary>
    private void AlPegar(string id, int n, nint ventana)
    {
        var carpeta = PromesaPortapapeles.CarpetaDe(ventana);
        if (carpeta is null || !Directory.Exists(carpeta))
        {
            Registro("pegar: la ventana al frente no es una carpeta; se siguen ofreciendo");
            // Offered again so that the next paste in a folder still fetches these files.
            OfrecerPp(id, n);          // para el siguiente pegado
            return;
        }
        Registro($"pegaron aquí, en {carpeta}: se traen {n} archivo(s)");
        _ppDestino = carpeta;
        Decir(new JsonObject { ["tipo"] = "orden", ["nombre"] = "traer-portapapeles", ["valor"] = id });
    }

    /// <summary>Fin del lote: las raíces de lo que llegó van al portapapeles de aquí.</summary>
    private void PonerArchivos()
    {
        if (!_ppListo || _ppPendientes > 0 || _ppCarpeta is not { } carpeta) return;
        // Solo las raíces de lo que llegó.
        var destos = _ppRels.Select(r => RelativaDestino(carpeta, r))
            .Where(r => r is not null).Select(r => Path.Combine(carpeta, r!.Split(Path.DirectorySeparatorChar)[0]))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(r => File.Exists(r) || Directory.Exists(r)).ToArray();
        // The batch is cleared so that late chunks are dropped. The files themselves stay on disk.
        _ppCarpeta = null; _ppLote = null;
        if (destos.Length == 0) return;
        // The signature of what was just put on the clipboard is stored, so the next
        // EnviarPortapapeles does not send these same files back to the remote computer.
        _ultimosArchivos = Firma(destos);   // para no devolvérselos al equipo
        Registro((_ppDirecto ? $"copiados aquí, en {carpeta}: {destos.Length} elemento(s)" : $"listo para pegar aquí: {destos.Length} elemento(s)"));
        if (_ppDirecto) PonerEstado("Listo: se copió en «" + (Path.GetFileName(carpeta.TrimEnd(Path.DirectorySeparatorChar))?.Length > 0 ? Path.GetFileName(carpeta.TrimEnd(Path.DirectorySeparatorChar))! : carpeta) + "».");
        _ppDirecto = false; _ppRaices.Clear();
        if (!Servicios.Portapapeles.CopiarArchivos(destos)) PonerEstado("El portapapeles está ocupado por otro programa: intenta de nuevo.");
    }

    private async Task EnviarSenal(string texto)
    {
        // The semaphore keeps sends one at a time, because ClientWebSocket allows only one
        // outstanding send.
        await _envio.WaitAsync();
        try
        {
            if (_senal is { State: WebSocketState.Open } ws)
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(texto)), WebSocketMessageType.Text, true, _fin.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { _envio.Release(); }
    }

    /// <summary>Manda una orden a la página y devuelve el foco al visor.</summary>
    public void Orden(string nombre, JsonNode? valor = null)
    {
        Decir(new JsonObject { ["tipo"] = "orden", ["nombre"] = nombre, ["valor"] = valor });
        _web.Focus();
    }

    // ---------- captura ----------

    private void GuardarCaptura(CoreWebView2DownloadStartingEventArgs e)
    {
        // En Imágenes, con el nombre del equipo para poder distinguirlas de un vistazo.
        var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "FenriRia");
        Directory.CreateDirectory(carpeta);
        var malos = Path.GetInvalidFileNameChars();
        var nombre = new string(Alias.Select(c => malos.Contains(c) || c is '?' or ':' or '/' or '\\' or '|' or '*' or '"' or '<' or '>' ? '_' : c).ToArray());
        var ruta = Path.Combine(carpeta, $"{nombre} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
        e.ResultFilePath = ruta;
        e.Handled = true;           // sin su cuadro de "Guardando", que sobraba y estorbaba
        var op = e.DownloadOperation;
        op.StateChanged += (_, _) => { if (op.State == CoreWebView2DownloadState.Completed) Notificar?.Invoke("Captura guardada en Imágenes\\FenriRia\\" + Path.GetFileName(ruta)); };
    }

    private void MandarConectar(byte[] clave)
    {
        // Only the session id and the ICE data go to the page. The ticket stays here, because this
        // class opens the signalling socket with it.
        var sesion = JsonSerializer.SerializeToNode(new { sesion = _sesion.Sesion, ice = _sesion.Ice })!;
        var msg = new JsonObject
        {
            ["tipo"] = "conectar",
            ["servidor"] = _servidor,
            ["clave"] = Convert.ToBase64String(clave),
            ["sesion"] = sesion
        };
        _web.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
    }

    // El equipo se reinicia al aplicar una instalación o actualización: la
    // misma ventana, con una sesión renovada y la misma clave, vuelve a conectar
    // sola. Hasta que el equipo se levanta se reintenta cada diez segundos,
    // durante ocho minutos.
    private async Task Reconectar()
    {
        if (_renovar is null || _claveReconexion is null) return;
        _reconectando = true;
        try { await ReconectarCiclo(); }
        finally { _reconectando = false; }
    }

    /// <summary>La página no recibe imagen: se vuelve a conectar la misma sesión, hasta tres veces en cinco minutos; después se avisa y no se reintenta.</summary>
    private async Task ReconectarSinVideo()
    {
        // Rate limit: timestamps older than 5 minutes are dropped, and a fourth reconnect within
        // the window is refused. For example, with reconnects at 0:00, 1:00 and 2:00, a new one at
        // 4:00 is refused, but one at 5:01 is accepted.
        if (_reconectando || _cerrado) return;
        var ahora = DateTime.UtcNow;
        while (_reconexionesSinVideo.Count > 0 && ahora - _reconexionesSinVideo.Peek() > TimeSpan.FromMinutes(5)) _reconexionesSinVideo.Dequeue();
        if (_reconexionesSinVideo.Count >= 3)
        {
            Registro("sin video otra vez: ya van 3 reconexiones en 5 minutos, no se reintenta");
            PonerEstado("Sin imagen: la red del equipo no está dejando pasar el video.");
            Decir(new JsonObject { ["tipo"] = "aviso-centro", ["texto"] = "La red de este equipo no está dejando pasar la imagen. Revisa su internet (cable o Wi-Fi) y vuelve a conectarte." });
            return;
        }
        // The attempt is counted even when there is no way to renew the session.
        _reconexionesSinVideo.Enqueue(ahora);
        if (_renovar is null || _claveReconexion is null) return;
        _reconectando = true;
        try { await ReconectarCiclo(true); }
        finally { _reconectando = false; }
    }

    private async Task ReconectarCiclo(bool sinVideo = false)
    {
        Conectado = false;
        PonerEstado(sinVideo ? "Reconectando…" : "Reiniciando…");
        Decir(new JsonObject { ["tipo"] = "aviso-centro", ["texto"] = sinVideo ? "Se dejó de recibir la imagen del equipo. Reconectando…" : "El equipo se está reiniciando. Se volverá a conectar solo cuando encienda…" });
        // Waits 25 s after a restart notice and 1 s when video is lost. A cancellation here means
        // the window closed.
        try { await Task.Delay(TimeSpan.FromSeconds(sinVideo ? 1 : 25), _fin.Token); }
        catch (OperationCanceledException) { return; }
        // The 8-minute limit starts after that first wait. With 10 s between failures, that allows
        // roughly 48 attempts.
        var limite = DateTime.UtcNow.AddMinutes(8);
        while (!_cerrado && DateTime.UtcNow < limite)
        {
            try
            {
                _sesion = await _renovar!();
                var antigua = _senal;
                // _senal is cleared before the old socket is closed. That way AbrirSenal sees the
                // socket as retired and does not report its closing to the page as a loss of the
                // new session.
                _senal = null;              // la caída de esa señal ya no es de esta sesión
                if (antigua is { State: WebSocketState.Open }) _ = antigua.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                // Con la sesión nueva la página vuelve a conectar con la misma clave.
                if (!_cerrado && _claveReconexion is { } c) MandarConectar(c);
                PonerEstado("Conectando…");
            }
            catch (Exception ex) when (ex is ErrorApi or HttpRequestException or TaskCanceledException)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(10), _fin.Token); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            // Returns on the first session obtained. The page then asks for signalling again
            // through "senal-abrir", and AbrirSenal opens it with the ticket of the renewed
            // _sesion.
            return;
        }
        // Si no volvió (se apagó, o perdió la red por mucho tiempo), se rinde y avisa.
        if (!_cerrado) Decir(new JsonObject { ["tipo"] = "aviso-centro", ["texto"] = "El equipo no volvió a conectarse. Cierra esta pestaña e intenta más tarde." });
    }

    // ---------- señalización ----------
    // La página no abre el WebSocket: lo abre esta clase con el ticket de la sesión y
    // retransmite los mensajes tal cual en los dos sentidos.

    private async Task AbrirSenal()
    {
        if (_senal is not null) return;
        // The socket is stored before ConnectAsync, so a second "senal-abrir" during the connect
        // returns at the check above.
        var ws = _senal = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // El intervalo a secas solo manda pings; sin el tiempo de espera del pong la
        // conexión se queda colgada cuando el servidor cae en silencio.
        ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
        var url = new Uri("wss://" + _servidor + "/v1/motor/visor?ticket=" + Uri.EscapeDataString(_sesion.Ticket));
        // The default is 1006, the WebSocket code for a close without a close frame. It is kept
        // when the connection drops or throws.
        var codigo = 1006;
        try
        {
            await ws.ConnectAsync(url, _fin.Token);
            Decir(new JsonObject { ["tipo"] = "senal-abierta" });
            var buf = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), _fin.Token);
                    if (r.MessageType == WebSocketMessageType.Close) { codigo = (int)(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure); break; }
                    ms.Write(buf, 0, r.Count);
                    // Each reassembled message is capped at 64 KB, the same as the buffer.
                    if (ms.Length > 64 * 1024) throw new InvalidDataException("Mensaje demasiado grande.");
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                Decir(new JsonObject { ["tipo"] = "senal", ["datos"] = Encoding.UTF8.GetString(ms.ToArray()) });
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidDataException or IOException) { }
        // A cancelled _fin means the window is closing, so nothing is reported. A socket that is
        // no longer _senal has been replaced, and its close is ignored. A socket that still is
        // _senal is cleared, so the page's next "senal-abrir" opens a new one.
        var propia = ReferenceEquals(ws, _senal);
        if (propia) _senal = null;
        ws.Dispose();
        if (!_fin.IsCancellationRequested && propia)     // la caída de una señal retirada no es de estas
            Decir(new JsonObject { ["tipo"] = "senal-cerrada", ["codigo"] = codigo });
    }

    private void CerrarSenal()
    {
        var ws = _senal;
        // Only an open socket is closed, and it is disposed once the close finishes.
        if (ws is { State: WebSocketState.Open })
            _ = ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(_ => ws.Dispose());
    }

    /// <summary>
    /// Manda a la página solo desde el hilo de interfaz: los mensajes pueden salir
    /// desde cualquier hilo y el control solo admite llamadas desde el suyo.
    /// </summary>
    private void Decir(JsonObject m)
    {
        // Calls from other threads are re-queued onto the UI thread and return at once.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Decir(m)); return; }
        // After Cerrar nothing more is posted, even messages queued earlier from other threads.
        if (_cerrado) return;
        try { _web.CoreWebView2?.PostWebMessageAsJson(m.ToJsonString()); } catch (InvalidOperationException) { }
    }

    // --- API pública ---

    public void Tecla(int vk, bool abajo)
    {
        Decir(new JsonObject { ["tipo"] = "tecla", ["vk"] = vk, ["abajo"] = abajo });
    }

    public void Enfocar() => _web.Focus();

    /// <summary>Ejecuta un script en la página, para pruebas de desarrollo.</summary>
    internal Task<string> ScriptDesarrollo(string js) => _web.CoreWebView2.ExecuteScriptAsync(js);

    /// <summary>Que la imagen se vaya o vuelva, sin soltar el control.</summary>
    public void OcultarImagen(bool ocultar) => _web.Visibility = ocultar ? Visibility.Hidden : Visibility.Visible;

    // ---------- portapapeles ----------

    /// <summary>
    /// Pasa el portapapeles de aquí al equipo: los archivos como manejadores para el visor y el
    /// texto como mensaje. Solo lo que cambió desde la última vez.
    /// </summary>
    public void EnviarPortapapeles()
    {
        // Si el portapapeles lo tiene nuestra propia oferta de archivos del equipo, no se le devuelve.
        if (_promesa?.EsDuena == true) return;
        string texto;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                EnviarArchivos(Clipboard.GetFileDropList().Cast<string>().Where(r => !string.IsNullOrEmpty(r)).ToArray());
                return;
            }
            texto = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (System.Runtime.InteropServices.COMException) { return; }   // el portapapeles estaba ocupado
        // Texto vacío o demasiado largo no se manda.
        if (texto.Length > 60000 || texto.Length == 0) return;
        if (texto == _ultimoPortapapeles) return; // no repetimos lo mismo otra vez
        _ultimoPortapapeles = texto;
        Decir(new JsonObject { ["tipo"] = "portapapeles", ["texto"] = texto });
    }

    /// <summary>Cuelga la sesión, borra las claves y libera la WebView2.</summary>
    public void Cerrar()
    {
        if (_cerrado)
        {
            return;
        }
        // "colgar" is sent before _cerrado is set, because Decir posts nothing once the viewer is
        // closed.
        Decir(new JsonObject { ["tipo"] = "colgar" });
        _cerrado = true;
        CancelarPp();
        Tuneles.CerrarTodo();
        _promesa?.Dispose();
        _promesa = null;
        if (_clave is not null) CryptographicOperations.ZeroMemory(_clave);
        if (_claveReconexion is not null) CryptographicOperations.ZeroMemory(_claveReconexion);
        CerrarSenal();
        // Cancelling stops the signalling receive loop, the pending sends and the reconnect waits.
        _fin.Cancel();
        _web.Dispose();
    }
}
