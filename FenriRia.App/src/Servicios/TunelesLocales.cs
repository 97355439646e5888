using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace FenriRia.App.Servicios;

/// <summary>
/// Tunel tipo "SSH -L" desde la app, para alcanzar LO QUE HAY DETRAS DEL EQUIPO
/// REMOTO con los protocolos de siempre.
///
///   p. ej. el SQL Server del software que corre allá (puerto 1433):
///
///     SSMS ──127.0.0.1:14330──▶ equipo remoto ──▶ 192.168.0.15:1433 (SQL) o
///                                                 203.0.113.10:80   (su web)
///
/// El nombre del destino se resuelve allá: 'localhost' es el propio equipo remoto.
/// Los bytes viajan en base64 por el canal de órdenes de la sesión.
/// </summary>
public sealed class TunelesLocales
{
    /// <summary>
    /// One per tunnel. Conexiones, Total and Bytes are fields, not properties, so the socket tasks
    /// can update them with Interlocked.
    /// </summary>
    public sealed class Info
    {
        public string Id { get; init; } = "";
        public int PuertoLocal { get; init; }
        public string Host { get; init; } = "";
        public int PuertoDestino { get; init; }
        public string Estado { get; set; } = "Abriendo…";
        public int Conexiones;
        public int Total;
        public long Bytes;
        internal TcpListener? Escucha;
    }

    /// <summary>
    /// One accepted local socket. Abierta ends true when the remote opens its end, false if it
    /// refuses or closes. Sigue holds one slot that a "pausa" takes while Pausada is 1, and Cerrada
    /// goes from 0 to 1 only once.
    /// </summary>
    private sealed class Conexion
    {
        public Conexion(TcpClient tcp) { Tcp = tcp; }
        public TcpClient Tcp { get; }
        public readonly TaskCompletionSource<bool> Abierta =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly SemaphoreSlim Sigue = new(1, 1);
        public readonly Channel<byte[]> Hacia = Channel.CreateUnbounded<byte[]>();
        public int Cerrada;
        public int Pausada;
    }

    private Action<string, JsonNode?> envia;
    private Action<string> registra;
    private System.Windows.Threading.Dispatcher ui;

    private readonly ConcurrentDictionary<string, Info> _tuneles = new();
    private readonly ConcurrentDictionary<string, Conexion> _conexiones = new();
    private int _siguiente;

    public TunelesLocales(Action<string, JsonNode?> orden, Action<string> registro,
                          System.Windows.Threading.Dispatcher hilo)
    {
        this.envia = orden;
        this.registra = registro;
        this.ui = hilo;
    }

    public event Action? Cambio;
    public event Action<string>? Aviso;

    /// <summary>
    /// Returns a sorted copy, so callers can enumerate it while tunnels open and close.
    /// </summary>
    public IReadOnlyCollection<Info> Lista => _tuneles.Values.OrderBy(t => t.PuertoLocal).ToList();

    /// <summary>
    /// Abre 'puertoLocal' y, por cada conexion, le pide al equipo remoto que se
    /// conecte a <paramref name="host"/>:<paramref name="puertoDestino"/>. El host se
    /// resuelve alla: ahi es donde existe. Devuelve null si salio bien, o por que no.
    /// </summary>
    public string? Abrir(int puertoLocal, string host, int puertoDestino)
    {
        if (puertoLocal is < 1 or > 65535 || puertoDestino is < 1 or > 65535)
            return "Puerto inválido.";
        host = host.Trim();
        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
            return "Escribe el destino (nombre o IP del equipo en la red de allá).";
        // Only this app's tunnels are checked here. A port held by another program fails in Start
        // below.
        if (_tuneles.Values.Any(t => t.PuertoLocal == puertoLocal))
            return $"Ya hay un túnel en el puerto {puertoLocal}.";

        // Abrir antes de pedir: si el puerto esta ocupado, se sabe en vez de mentir.
        TcpListener escucha;
        try
        {
            // Loopback only, so other machines on this network cannot use the tunnel.
            escucha = new TcpListener(IPAddress.Loopback, puertoLocal);
            escucha.Start();
        }
        catch (SocketException)
        {
            return $"El puerto {puertoLocal} ya lo usa otro programa en esta computadora. Prueba con otro.";
        }

        var info = new Info
        {
            Id = $"t{Interlocked.Increment(ref _siguiente)}",
            PuertoLocal = puertoLocal,
            Host = host,
            PuertoDestino = puertoDestino,
            Escucha = escucha,
        };
        // Registered before "tunel-abrir" is sent, so the reply finds the tunnel by id.
        _tuneles[info.Id] = info;
        envia("tunel-abrir", new JsonObject { ["id"] = info.Id, ["host"] = host, ["puerto"] = puertoDestino });
        registra($"túnel {info.Id}: 127.0.0.1:{puertoLocal} → {host}:{puertoDestino}");
        // Not awaited. The loop ends when the tunnel is removed or its listener stopped.
        _ = Aceptar(info);

        Cambio?.Invoke();
        return null;
    }

    public void Cerrar(string id)
    {
        // TryRemove makes a second call for the same id do nothing.
        if (!_tuneles.TryRemove(id, out var info)) return;
        try { info.Escucha?.Stop(); } catch (SocketException) { }
        // Connection keys are "tunnelId-n". The trailing dash keeps "t1-" from matching "t12-5".
        foreach (var (cx, c) in _conexiones.Where(x => x.Key.StartsWith(id + "-", StringComparison.Ordinal)).ToList())
            CerrarConexion(cx, c, avisar: false);
        envia("tunel-cerrar", id);
        registra($"túnel {id} cerrado");
        Cambio?.Invoke();
    }

    /// <summary>Al cerrar la app y al desconectarse: no debe quedar nada escuchando.</summary>
    public void CerrarTodo()
    {
        foreach (var t in _tuneles.Values)
        {
            try { t.Escucha?.Stop(); } catch (SocketException) { }
        }
        _tuneles.Clear();
        foreach (var (cx, c) in _conexiones)
            CerrarConexion(cx, c, avisar: false);
        Cambio?.Invoke();
    }

    private async Task Aceptar(Info t)
    {
        while (_tuneles.ContainsKey(t.Id))
        {
            TcpClient tcp;
            // Stopping the listener makes the accept throw, which ends the loop.
            try { tcp = await t.Escucha!.AcceptTcpClientAsync(); }
            catch (Exception) { break; }
            tcp.NoDelay = true;
            // Shares the tunnel counter, so ids never repeat across tunnels and connections, e.g.
            // "t1-2".
            var cx = $"{t.Id}-{Interlocked.Increment(ref _siguiente)}";
            var c = new Conexion(tcp);
            _conexiones[cx] = c;
            Interlocked.Increment(ref t.Conexiones);
            Interlocked.Increment(ref t.Total);
            // Sent on the UI thread. The accept loop waits until the message is sent.
            ui.Invoke(() =>
            {
                envia("tunel-conexion", new JsonObject { ["tunel"] = t.Id, ["cx"] = cx });
                Cambio?.Invoke();
            });
            _ = Atender(t, cx, c);
        }
    }

    private async Task Atender(Info t, string cx, Conexion c)
    {
        // Se espera a que el equipo remoto abra su extremo. Si no contesta en 15 s,
        // la conexion de aca se cierra sola.
        var espera = await Task.WhenAny(c.Abierta.Task, Task.Delay(TimeSpan.FromSeconds(15)));
        // Both a timeout and a remote "cerrada" (result false) close the local socket.
        if (espera != c.Abierta.Task || !c.Abierta.Task.Result)
        {
            CerrarConexion(cx, c, avisar: true);
            return;
        }

        var red = c.Tcp.GetStream();
        // Lo que el equipo remoto manda hacia este extremo, se escribe aqui.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var datos in c.Hacia.Reader.ReadAllAsync())
                {
                    await red.WriteAsync(datos);
                    Interlocked.Add(ref t.Bytes, datos.Length);
                }
            }
            catch (Exception) { }
            CerrarConexion(cx, c, avisar: true);
        });

        // Y esto lo que manda el programa de aca, hacia alla.
        var buf = new byte[32 * 1024];
        try
        {
            int n;
            while ((n = await red.ReadAsync(buf)) > 0)
            {
                // Si el equipo remoto pidio pausa, se espera aca, y este socket se deja de leer.
                await c.Sigue.WaitAsync();
                c.Sigue.Release();
                Interlocked.Add(ref t.Bytes, n);
                // The chunk is copied into a string before the next read overwrites buf.
                var datos = Convert.ToBase64String(buf, 0, n);
                // Awaited so chunks leave in the order they were read.
                await ui.InvokeAsync(() => envia("tunel-datos", new JsonObject { ["cx"] = cx, ["datos"] = datos }));
            }
        }
        catch (Exception) { }
        CerrarConexion(cx, c, avisar: true);
    }

    public void AlEvento(JsonNode m)
    {
        var e = m["e"]?.GetValue<string>();
        // Tunnel events carry "id". Connection events carry "cx".
        if (e is "tunel-abierto" or "tunel-error")
        {
            var id = m["id"]?.GetValue<string>();
            if (id == null || !_tuneles.TryGetValue(id, out var t)) return;
            if (e == "tunel-abierto") t.Estado = "Abierto";
            else
            {
                // El equipo remoto no quiso o no pudo abrirlo: se cierra el de aca
                // y se avisa por que.
                var motivo = m["motivo"]?.GetValue<string>() ?? "el equipo no lo aceptó";
                registra($"túnel {id}: el equipo no lo aceptó ({motivo})");
                // Cerrar drops the tunnel from the map, but t is still held here for the message.
                Cerrar(id);
                Aviso?.Invoke($"No se abrió el túnel a {t.Host}:{t.PuertoDestino}: {motivo}");
            }
            Cambio?.Invoke();
            return;
        }

        var cx = m["cx"]?.GetValue<string>();
        if (cx == null || !_conexiones.TryGetValue(cx, out var c)) return;
        switch (e)
        {
            case "abierta":
                c.Abierta.TrySetResult(true);
                break;
            case "datos":
                if (m["datos"]?.GetValue<string>() is { } b64)
                    c.Hacia.Writer.TryWrite(Convert.FromBase64String(b64));
                break;
            case "cerrada":
                c.Abierta.TrySetResult(false);
                CerrarConexion(cx, c, avisar: false);
                if (m["motivo"]?.GetValue<string>() is { Length: > 0 } why) Aviso?.Invoke(why);
                break;
            case "pausa":
                // The flag makes a repeated "pausa" harmless. The slot is taken as soon as the read
                // loop, which holds it for a moment on each chunk, lets it go.
                if (Interlocked.Exchange(ref c.Pausada, 1) == 0) _ = c.Sigue.WaitAsync();
                break;
            case "sigue":
                // Releases only what a "pausa" took, so the count never goes over its maximum of 1.
                if (Interlocked.Exchange(ref c.Pausada, 0) == 1) c.Sigue.Release();
                break;
        }
    }

    private void CerrarConexion(string cx, Conexion c, bool avisar)
    {
        // Close can be reached from both pumps, remote events and Cerrar. It runs only once.
        if (Interlocked.Exchange(ref c.Cerrada, 1) != 0) return;
        _conexiones.TryRemove(cx, out _);
        // Frees an Atender still waiting for the remote to open.
        c.Abierta.TrySetResult(false);
        c.Hacia.Writer.TryComplete();
        // Releases a pending pause so the read loop is not left blocked.
        if (c.Sigue.CurrentCount == 0) c.Sigue.Release();
        try { c.Tcp.Close(); } catch (Exception) { }
        // The tunnel id is the text before the first '-': "t1-7" gives "t1".
        var id = cx[..cx.IndexOf('-')];
        // After Cerrar the tunnel is already gone, so nothing is decremented.
        if (_tuneles.TryGetValue(id, out var t)) Interlocked.Decrement(ref t.Conexiones);
        // avisar is false when the remote closed it or the whole tunnel is closing.
        if (avisar) ui.InvokeAsync(() => envia("tunel-cerrar-conexion", cx));
        ui.InvokeAsync(() => Cambio?.Invoke());
    }
}
