using System.IO;

namespace FenriRia.App.Servicios;

/// <summary>
/// Los registros de la app, en LocalApplicationData\FenriRia (app.log, y visor.log el del visor): una línea con la
/// hora, y al pasar de 1 MB se rota a un solo archivo anterior.
/// </summary>
public static class Registro
{
    private static readonly object Candado = new();

    public static void Escribir(string texto, string archivo = "app.log")
    {
        lock (Candado)
        {
            try
            {
                var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriRia", archivo);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 1048576)
                    File.Move(ruta, Path.ChangeExtension(ruta, ".1.log"), true);
                File.AppendAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
