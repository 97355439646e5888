using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace FenriRia.App.Views;

/// <summary>
/// Ofrece en el portapapeles de esta computadora los archivos copiados en el equipo antes de que estén aquí: un
/// objeto de datos OLE cuya lista de archivos solo se pide al pegar. Al pegar se avisa con la ventana al frente, y
/// quien lo ofreció los trae directo a su carpeta.
/// </summary>
[ComVisible(true)]
public sealed class PromesaPortapapeles : DataObject, IDisposable
{
    private const short CF_HDROP = 15;
    private const int S_OK = 0, S_FALSE = 1, DV_E_FORMATETC = unchecked((int)0x80040064), E_NOTIMPL = unchecked((int)0x80004001);
    private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

    private Action<nint>? _alPegar;

    /// <summary>Para el registro de quien la usa.</summary>
    public Action<string>? Registro { get; set; }

    /// <summary>Pone la oferta en el portapapeles; falso si otro programa lo tiene ocupado.</summary>
    public bool Ofrecer(Action<nint> alPegar)
    {
        _alPegar = alPegar;
        int r = OleSetClipboard(this);
        if (r != S_OK) Registro?.Invoke($"portapapeles ocupado (0x{r:X8})");
        return r == S_OK;
    }

    /// <summary>El portapapeles sigue teniendo esta oferta.</summary>
    public bool EsDuena => OleIsCurrentClipboard(this) == S_OK;

    /// <summary>La retira del portapapeles si todavía está en él.</summary>
    public void Dispose()
    {
        if (EsDuena) OleSetClipboard(null);
        _alPegar = null;
    }

    /// <summary>La carpeta que muestra una ventana del Explorador, o la del escritorio; si no, null.</summary>
    public static string? CarpetaDe(nint ventana) => FenriRia.Cripto.VentanaExplorador.Carpeta(ventana);

    // ----- IDataObject: solo la lista de archivos, y solo cuando alguien pega -----

    public void GetData(ref FORMATETC formato, out STGMEDIUM medio)
    {
        medio = default;
        if (formato.cfFormat != CF_HDROP || (formato.tymed & TYMED.TYMED_HGLOBAL) == 0)
            Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
        // Pegaron: quien la ofreció trae los archivos a la carpeta de la ventana al frente. Aquí no se entrega nada.
        var ventana = GetForegroundWindow();
        Registro?.Invoke("pegar: la pide la ventana " + ventana);
        _alPegar?.Invoke(ventana);
        Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
    }

    public void GetDataHere(ref FORMATETC formato, ref STGMEDIUM medio) => Marshal.ThrowExceptionForHR(E_NOTIMPL);

    public int QueryGetData(ref FORMATETC formato) =>
        formato.cfFormat == CF_HDROP && (formato.tymed & TYMED.TYMED_HGLOBAL) != 0 ? S_OK : DV_E_FORMATETC;

    public int GetCanonicalFormatEtc(ref FORMATETC entrada, out FORMATETC salida)
    {
        salida = entrada;
        return S_FALSE;
    }

    public void SetData(ref FORMATETC formato, ref STGMEDIUM medio, bool liberar) => Marshal.ThrowExceptionForHR(E_NOTIMPL);

    public IEnumFORMATETC EnumFormatEtc(DATADIR direccion)
    {
        if (direccion != DATADIR.DATADIR_GET) Marshal.ThrowExceptionForHR(E_NOTIMPL);
        return new Formatos(0);
    }

    public int DAdvise(ref FORMATETC formato, ADVF banderas, IAdviseSink aviso, out int conexion)
    {
        conexion = 0;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int conexion) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);

    public int EnumDAdvise(out IEnumSTATDATA? avisos)
    {
        avisos = null;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    /// <summary>La lista de formatos: uno solo, la lista de archivos.</summary>
    [ComVisible(true)]
    private sealed class Formatos(int posicion) : IEnumFORMATETC
    {
        private int _posicion = posicion;

        public int Next(int cuantos, FORMATETC[] formatos, int[]? traidos)
        {
            int n = 0;
            if (cuantos > 0 && _posicion == 0)
            {
                formatos[0] = new FORMATETC { cfFormat = CF_HDROP, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
                _posicion = n = 1;
            }
            if (traidos is not null) traidos[0] = n;
            return n == cuantos ? S_OK : S_FALSE;
        }

        public int Skip(int cuantos)
        {
            _posicion = Math.Min(1, _posicion + cuantos);
            return _posicion == 1 ? S_OK : S_FALSE;
        }

        public int Reset()
        {
            _posicion = 0;
            return S_OK;
        }

        public void Clone(out IEnumFORMATETC copia) => copia = new Formatos(_posicion);
    }

    [DllImport("ole32.dll")] private static extern int OleSetClipboard(DataObject? datos);
    [DllImport("ole32.dll")] private static extern int OleIsCurrentClipboard(DataObject datos);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
}
