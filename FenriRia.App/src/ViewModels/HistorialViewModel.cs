using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FenriRia.App.Servicios;

namespace FenriRia.App.ViewModels;

/// <summary>Historial: las conexiones recientes de la cuenta.</summary>
public partial class HistorialViewModel : ObservableObject
{
    private readonly ApiCuentas _api;

    public HistorialViewModel(ApiCuentas api) => _api = api;

    public ObservableCollection<ConexionDto> Conexiones { get; } = [];

    [ObservableProperty] private string? _aviso;
    [ObservableProperty] private bool _cargando;

    public async Task Cargar()
    {
        Cargando = true;
        try { CargarDemo(await _api.Conexiones()); }
        catch (ErrorApi e) { Aviso = e.Message; }
        catch (HttpRequestException) { Aviso = "No se pudo conectar con el servidor."; }
        finally { Cargando = false; }
    }

    public void CargarDemo(IEnumerable<ConexionDto> conexiones)
    {
        Conexiones.Clear();
        foreach (var c in conexiones) Conexiones.Add(c);
        Aviso = Conexiones.Count == 0 ? "Todavía no hay conexiones registradas." : null;
    }
}
