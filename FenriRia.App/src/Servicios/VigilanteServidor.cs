using System.Windows.Threading;
using System.Net.Http;

namespace FenriRia.App.Servicios;

/// <summary>
/// Vigila si el servidor de Bravator responde y avisa de forma discreta (bandeja)
/// cuando se cae o vuelve. No repara nada: solo informa, para que el usuario
/// sepa por qué no puede conectarse. Es resistente a hipos: hace falta fallar
/// varias veces seguidas (con internet disponible) y un ping de confirmación a
/// internet antes de dar por caído. Mientras sigue caído, recuerda la hora de
/// la caída.
/// </summary>
public class VigilanteServidor
{
    private readonly ApiCuentas _api;
    private readonly Bandeja _bandeja;
    private const int FallasParaAvisar = 3;
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Counts consecutive failures, only those where internet was confirmed.
    /// </summary>
    private int _fallas;
    private DateTime? _caidoDesde;
    /// <summary>
    /// Makes one notice per outage, and a recovery notice only when the outage was announced.
    /// </summary>
    private bool _avisado;
    private bool _revisando; // un ping puede tardar; no montamos checks encima

    // Confirmación de internet: un ping DISTINTO a la API, para no confundir
    // "tú estás desconectado" con "el servidor cayó".
    private static readonly HttpClient Internet = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    public VigilanteServidor(ApiCuentas api, Bandeja bandeja)
    {
        _api = api;
        _bandeja = bandeja;
    }

    public void Iniciar()
    {
        _reloj.Tick += async (_, _) => await Revisar();
        _reloj.Start();
    }

    private async Task Revisar()
    {
        // The timer keeps ticking during the awaits below; ticks arriving mid-check are dropped,
        // not queued.
        if (_revisando) return;
        _revisando = true;
        try
        {
            if (await _api.ServidorSano())
            {
                if (_avisado && _caidoDesde is { } d)
                {
                    // Example: down at 10:00 and back at 10:04:40 gives 4.67, shown as 5 min.
                    // Under 30 s rounds to 0 and is raised to 1.
                    var min = Math.Max(1, (int)Math.Round((DateTime.Now - d).TotalMinutes));
                    _bandeja.Notificar("FenriRia",
                        $"El servidor de Bravator volvió a funcionar (estuvo unos {min} min sin responder).");
                }
                _fallas = 0;
                _caidoDesde = null;
                _avisado = false;
                return;
            }

            // La API no contesta: antes de culpar al servidor, ¿tengo internet?
            if (!await HayInternet())
            {
                // Failures without internet reset the streak, so they never add up toward three.
                _fallas = 0;          // la caída no viene del servidor (red tuya)
                _caidoDesde = null;
                return;
            }

            _caidoDesde ??= DateTime.Now;
            // At one tick per minute, the third consecutive failure, about two minutes in,
            // triggers the notice. The time shown is that of the first failure.
            if (++_fallas >= FallasParaAvisar && !_avisado)
            {
                _avisado = true;
                _bandeja.Notificar("FenriRia",
                    $"El servidor de Bravator no responde desde las {_caidoDesde:HH:mm}. " +
                    $"Mientras tanto no podrás conectarte a tus equipos. Te aviso cuando vuelva.");
            }
        }
        finally { _revisando = false; }
    }

    private static async Task<bool> HayInternet()
    {
        try
        {
            var txt = await Internet.GetStringAsync(
                "http://www.msftconnecttest.com/connecttest.txt");
            // The body is checked, not only the status, so a page answering with other content
            // does not count as internet.
            return txt.StartsWith("Microsoft Connect Test", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
