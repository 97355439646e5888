using System.Windows.Controls;
using FenriRia.App.ViewModels;

namespace FenriRia.App.Views;

/// <summary>
/// Ajustes: la configuración propia se recarga cada vez que la vista
/// vuelve a mostrarse (evento IsVisibleChanged).
/// </summary>
public partial class ConfiguracionView : UserControl
{
    public ConfiguracionView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            // Only the change to visible reloads. The task is discarded, so its exceptions are not
            // observed here.
            if (e.NewValue is true && DataContext is ConfiguracionViewModel vm)
                _ = vm.CargarPropia();
        };
    }
}
