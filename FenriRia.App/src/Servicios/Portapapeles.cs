using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace FenriRia.App.Servicios;

/// <summary>
/// Clipboard sharing: locally the user copies text/files, pastes them on the remote and back.
/// The clipboard is a SYSTEM resource: another app may have it in use at that moment — it's
/// retried a few times; the UI should say something if it still fails (see
/// <see cref="Ocupado"/>) instead of swallowing the error.
/// </summary>
public static class Portapapeles
{
    /// <summary>Message for when the clipboard couldn't be read or written because another
    /// program had it in use.</summary>
    public const string Ocupado =
        "El portapapeles está ocupado por otro programa: intenta de nuevo.";

    /// <summary>Puts a set of files on the Windows clipboard as a file drop (the same gesture
    /// as copying them in Explorer): remote → local paste works this way.</summary>
    public static bool CopiarArchivos(string[] rutas)
    {
        // rutas must not be null, because AddRange throws on null.
        var lista = new System.Collections.Specialized.StringCollection();
        lista.AddRange(rutas);
        var datos = new DataObject();
        datos.SetFileDropList(lista);
        // DropEffect=Copy: almost all apps check it on paste and won't accept without it.
        datos.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        // Another app may have it in use: retried a few times.
        for (int intento = 0; intento < 5; intento++)
        {
            // WPF clipboard calls need an STA thread. With copy: true the data stays on the
            // clipboard after this process exits. Five tries 60 ms apart block the caller for
            // about 300 ms at worst.
            try { Clipboard.SetDataObject(datos, copy: true); return true; }
            catch (COMException) { System.Threading.Thread.Sleep(60); }
            catch (ExternalException) { System.Threading.Thread.Sleep(60); }
        }
        // false means every attempt failed, and the caller should show Ocupado.
        return false;
    }

    /// <summary>Clears the local clipboard (remote → local sync when there are no changes).</summary>
    public static bool Vaciar()
    {
        // Same retry rule as CopiarArchivos: five tries, 60 ms apart.
        for (int intento = 0; intento < 5; intento++)
        {
            try { Clipboard.Clear(); return true; }
            catch (COMException) { System.Threading.Thread.Sleep(60); }
            catch (ExternalException) { System.Threading.Thread.Sleep(60); }
        }
        return false;
    }

    /// <summary>Writes text to the local clipboard: the system resource can be in use by another app;
    /// it's retried a few times before giving up.</summary>
    public static bool Copiar(string texto)
    {
        // Same retry rule; false means the text was not placed on the clipboard.
        for (int intento = 0; intento < 5; intento++)
        {
            try { Clipboard.SetDataObject(texto, copy: true); return true; }
            catch (COMException) { System.Threading.Thread.Sleep(60); }
            catch (ExternalException) { System.Threading.Thread.Sleep(60); }
        }
        return false;
    }
}
