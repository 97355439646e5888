using System.Windows.Controls;
using System.Windows.Input;
using FenriRia.App.ViewModels;

namespace FenriRia.App.Views;

/// <summary>Vista de la pestaña «Conectar» (ID del destino + Conectar).</summary>
public partial class InicioView : UserControl
{
    public InicioView() => InitializeComponent();

    private void IdDestino_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter only connects when the DataContext is an InicioViewModel. Otherwise the key is
        // ignored.
        if (e.Key == Key.Enter && DataContext is InicioViewModel vm)
            vm.ConectarCommand.Execute(null);
    }
}
