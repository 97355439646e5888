using System.Net;
using System.Net.Http.Headers;

namespace FenriRia.Cripto;

// Baja un archivo por HTTP y, si la descarga se corta, retoma donde estaba con un pedido por rango (Range).
public static class DescargaReanudable
{
    static readonly HttpClient Http = new();
    // Lo más que puede tardar una sola lectura antes de dar el intento por cortado.
    static readonly TimeSpan EsperaLectura = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Baja <paramref name="url"/> a <paramref name="destino"/>. Si el archivo ya tiene una parte, pide solo el resto
    /// y lo añade; tras un corte reintenta desde donde quedó, hasta <paramref name="intentos"/> veces, y luego lanza.
    /// </summary>
    public static async Task Descargar(Uri url, string destino, CancellationToken ct,
        IProgress<(long Bajados, long? Total)>? progreso = null, int intentos = 3)
    {
        for (int intento = 1; ; intento++)
        {
            try
            {
                long desde = File.Exists(destino) ? new FileInfo(destino).Length : 0;
                using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
                if (desde > 0) pedido.Headers.Range = new RangeHeaderValue(desde, null);
                using var r = await Http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct);
                r.EnsureSuccessStatusCode();
                // Un 200 en vez de 206: el servidor manda el archivo entero, y se empieza de cero.
                if (r.StatusCode != HttpStatusCode.PartialContent) desde = 0;
                long? total = desde + r.Content.Headers.ContentLength;

                await using var origen = await r.Content.ReadAsStreamAsync(ct);
                await using var archivo = new FileStream(destino, desde > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var buf = new byte[81920];
                int leido;
                while ((leido = await LeerConLimite(origen, buf, corte, EsperaLectura)) > 0)
                {
                    await archivo.WriteAsync(buf.AsMemory(0, leido), ct);
                    desde += leido;
                    progreso?.Report((desde, total));
                }
                return;
            }
            // Un corte (la conexión se cae o una lectura se queda parada) se reintenta; un código de error del
            // servidor, no.
            catch (Exception e) when (intento < intentos && !ct.IsCancellationRequested
                                      && e is IOException or OperationCanceledException or HttpRequestException { StatusCode: null })
            {
                await Task.Delay(TimeSpan.FromSeconds(intento), ct);
            }
        }
    }

    static async Task<int> LeerConLimite(Stream s, byte[] buf, CancellationTokenSource corte, TimeSpan limite)
    {
        corte.CancelAfter(limite);
        int leido = await s.ReadAsync(buf.AsMemory(), corte.Token);
        // Disarms the timer after each read, so only the wait on a single read counts toward the
        // limit.
        corte.CancelAfter(Timeout.InfiniteTimeSpan);
        return leido;   // si vino 0, es FIN DE ENTREGA real (Content-Length cumplido o el servidor cerro)
    }
}
