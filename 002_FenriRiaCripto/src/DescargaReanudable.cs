namespace FenriRia.Cripto;

// Baja un archivo por HTTP y, si la descarga se corta, retoma donde estaba con un pedido por rango (Range).
public static class DescargaReanudable
{
    static async Task<int> LeerConLimite(Stream s, byte[] buf, CancellationTokenSource corte, TimeSpan limite)
    {
        corte.CancelAfter(limite);
        int leido = await s.ReadAsync(buf.AsMemory(), corte.Token);
        // Disarms the timer after each read, so only the wait on a single read counts toward the
        // limit.
        corte.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
        return leido;   // si vino 0, es FIN DE ENTREGA real (Content-Length cumplido o el servidor cerro)
    }
}
