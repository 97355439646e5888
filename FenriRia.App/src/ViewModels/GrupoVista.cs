using CommunityToolkit.Mvvm.ComponentModel;

namespace FenriRia.App.ViewModels;

/// <summary>Encabezado plegable de un grupo de la Libreta, estilo HeidiSQL: barra delgada con su nombre.</summary>
public partial class GrupoVista : ObservableObject
{
    public GrupoVista(string nombre, IReadOnlyList<EquipoVista> equipos, bool plegado)
    {
        Nombre = nombre;
        Equipos = equipos;
        // Sets the field directly, so construction raises no change notification.
        _plegado = plegado;
    }

    public string Nombre { get; }
    public IReadOnlyList<EquipoVista> Equipos { get; }
    public string Conteo => $"({Equipos.Count})";
    public bool Vacio => Equipos.Count == 0;

    [ObservableProperty]
    private bool _plegado;

    /// <summary>
    /// Desplegado is computed from Plegado, so it needs its own notification.
    /// </summary>
    partial void OnPlegadoChanged(bool value) => OnPropertyChanged(nameof(Desplegado));

    public bool Desplegado => !Plegado;
}
