using System.Net.Http;
using System.Windows.Threading;

namespace FenriRia.App.Servicios;

/// <summary>
/// Vigila la libreta de equipos mientras hay sesión y avisa por notificación
/// discreta (bandeja) cuando uno pasa a estar en línea.
/// </summary>
public class VigilanteEquipos
{
    // Cada 30 s: frecuente para que el aviso de "tu equipo está listo" sea casi
    // inmediato, sin presionar la API de más (la libreta se pide en un solo lote).
    private readonly ApiCuentas _api;
    private readonly SesionApp _sesion;
    private readonly Bandeja _bandeja;
    private readonly DispatcherTimer _reloj;
    /// <summary>
    /// Null until the first successful fetch. It maps each RustDesk ID to its last known online
    /// state.
    /// </summary>
    private Dictionary<string, bool>? _antes;

    public VigilanteEquipos(ApiCuentas api, SesionApp sesion, Bandeja bandeja)
    {
        _api = api;
        _sesion = sesion;
        _bandeja = bandeja;
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Se dispara en cada tick con la libreta fresca (cuando hay sesión y respondió).</summary>
    public event Action<IReadOnlyList<EntradaLibretaDto>>? Actualizada;

    public void Iniciar()
    {
        _reloj.Tick += async (_, _) => await Revisar();
        _reloj.Start();
    }

    private async Task Revisar()
    {
        // Without a session _antes is kept, so after logging back in, changes are judged against
        // the state from before.
        if (!_sesion.Activa) return; // solo mientras haya sesión iniciada
        List<EntradaLibretaDto> entradas;
        try { entradas = await _api.Libreta(); }
        catch (Exception ex) when (ex is ErrorApi or HttpRequestException or TaskCanceledException)
        {
            // _antes stays untouched on failure; the next good tick compares against the last good
            // list.
            return; // sin conexión o respuesta inválida: seguimos en silencio en el próximo tick
        }

        Actualizada?.Invoke(entradas);

        // una entrada por RustDesk ID (si hubiera repetidos, manda la primera)
        var ahora = entradas.GroupBy(e => e.RustDeskId).ToDictionary(g => g.Key, g => g.First());

        // no avisa en el primer tick: estado conocido de partida, no reacción a algo nuevo
        if (_antes is not null)
        {
            // An ID missing from _antes, such as a newly added computer, is neither logged nor
            // notified; only known IDs that changed are.
            foreach (var e in ahora.Values.Where(e => _antes.TryGetValue(e.RustDeskId, out var a) && a != e.EnLinea))
                Registro.Escribir($"equipo {e.RustDeskId} ({e.Alias}): {(e.EnLinea ? "se encendió" : "se apagó")}");

            // avisa SOLO cuando se ENCIENDE un equipo. Si se apaga, va en silencio en el registro.
            var encendidos = ahora.Values.Where(e => e.EnLinea && _antes.TryGetValue(e.RustDeskId, out var a) && !a)
                .Select(e => e.Alias).ToList();
            // Example: 7 computers come on; five names are listed, followed by "…".
            if (encendidos.Count == 1)
                _bandeja.Notificar("FenriRia", $"{encendidos[0]} se encendió y está listo para conectarte.");
            else if (encendidos.Count > 1)
                _bandeja.Notificar("FenriRia",
                    $"Se encendieron {encendidos.Count} equipos: {string.Join(", ", encendidos.Take(5))}"
                    + (encendidos.Count > 5 ? "…" : ".") + " Ya están listos para conectarte.");
        }

        // Saved last, so the next tick compares against this list.
        _antes = ahora.ToDictionary(kv => kv.Key, kv => kv.Value.EnLinea);
    }
}
