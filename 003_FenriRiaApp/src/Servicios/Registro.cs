using System.IO;

namespace FenriRia.App.Servicios;

/// <summary>El registro de la app, en LocalApplicationData\FenriRia; al pasar de 1 MB se rota, como el del visor.</summary>
public static class Registro
{
    private static readonly object Candado = new();

    public static void Escribir(string texto)
    {
        lock (Candado)
        {
            try
            {
                var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriRia", "app.log");
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 1048576)
                    File.Move(ruta, Path.ChangeExtension(ruta, ".1.log"), true);
                File.AppendAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
