using System.Windows.Controls;

namespace FenriRia.App.Views;

/// <summary>Vista del historial de conexiones (sección «Historial»).</summary>
public partial class HistorialView : UserControl
{
    /// <summary>
    /// No code-behind logic. Everything comes from the XAML and its DataContext.
    /// </summary>
    public HistorialView() => InitializeComponent();
}
