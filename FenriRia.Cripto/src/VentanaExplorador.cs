using System.Runtime.InteropServices;
using System.Text;

namespace FenriRia.Cripto;

/// <summary>La carpeta que muestra una ventana del Explorador, o la del escritorio sobre el escritorio.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class VentanaExplorador
{
    /// <summary>La carpeta de esa ventana de primer nivel; null si no muestra ninguna.</summary>
    public static string? Carpeta(nint ventana)
    {
        if (ventana == 0) return null;
        var clase = new StringBuilder(256);
        GetClassName(ventana, clase, clase.Capacity);
        // El escritorio lo dibujan Progman o WorkerW.
        if (clase.ToString() is "Progman" or "WorkerW")
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        if (Type.GetTypeFromProgID("Shell.Application") is not { } tipo) return null;
        dynamic shell = Activator.CreateInstance(tipo)!;
        try
        {
            dynamic ventanas = shell.Windows();
            for (int i = 0; i < (int)ventanas.Count; i++)
            {
                try
                {
                    dynamic? w = ventanas.Item(i);
                    if (w is null || (nint)(long)w.HWND != ventana) continue;
                    string? ruta = w.Document.Folder.Self.Path;
                    return !string.IsNullOrEmpty(ruta) && Directory.Exists(ruta) ? ruta : null;
                }
                catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            }
        }
        finally { Marshal.ReleaseComObject(shell); }
        return null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint ventana, StringBuilder clase, int largo);
}
