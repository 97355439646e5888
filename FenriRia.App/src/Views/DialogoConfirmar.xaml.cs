using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace FenriRia.App.Views;

/// <summary>
/// Diálogo de confirmación con el estilo de la aplicación: título, mensaje y,
/// opcional, un cuadro con un código y una nota aclaratoria.
/// <see cref="Preguntar"/> devuelve true solo si el usuario elige la acción;
/// cancelar, cerrar o Esc devuelven false.
/// </summary>
public partial class DialogoConfirmar : Window
{
    /// <summary>
    /// Private: instances come only from Crear, which fills the named parts.
    /// </summary>
    private DialogoConfirmar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Muestra el diálogo y devuelve true si el usuario eligió la acción.
    /// <para><paramref name="codigo"/> opcional (p.ej. "eliminar mi-equipo") y
    /// <paramref name="nota"/> opcional (aclaración en letra pequeña).
    /// <paramref name="peligro"/> pinta la acción de rojo (es destructiva).</para>
    /// </summary>
    public static bool Preguntar(Window? dueno, string titulo, string cuerpo, string accion,
        bool peligro = false, string? codigo = null, string? nota = null)
        => Crear(dueno, titulo, cuerpo, accion, peligro, codigo, nota).ShowDialog() == true;

    /// <summary>
    /// Construye el diálogo (texto, acción, estilo) sin mostrarlo — lo usa
    /// <see cref="Preguntar"/>.
    /// </summary>
    internal static DialogoConfirmar Crear(Window? dueno, string titulo,
        string cuerpo, string accion, bool peligro = false, string? codigo = null,
        string? nota = null)
    {
        var w = new DialogoConfirmar
        {
            Title = titulo,
            TxtTitulo = { Text = titulo },
            TxtCuerpo = { Text = cuerpo },
        };
        w.BtnAccion.Content = accion;

        if (peligro)
        {
            w.BtnAccion.Appearance = ControlAppearance.Danger;
            // Wpf.Ui toma el color del texto del botón de sus recursos por estado;
            // una entrada LOCAL del recurso precede a la de los temas de la aplicación.
            foreach (var clave in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
                w.BtnAccion.Resources[clave] = Brushes.White;
            // Foreground is also set directly, on top of the per-state resources.
            w.BtnAccion.Foreground = Brushes.White;
            w.Icono.Symbol = SymbolRegular.Warning24;
            // Resource references, not fixed brushes, so the colours follow a theme change while
            // the dialog is open.
            w.Icono.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BravatorPeligroBrush");
            w.Insignia.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "BravatorPeligroFondoBrush");
        }

        // Only null hides the box; an empty string shows it empty.
        if (codigo is not null)
        {
            w.TxtCodigo.Text = codigo;
            w.CajaCodigo.Visibility = Visibility.Visible;
        }

        // Same rule as the code: null hides the note, an empty string shows it blank.
        if (nota is not null)
        {
            w.TxtNota.Text = nota;
            w.TxtNota.Visibility = Visibility.Visible;
        }

        // Con dueño visible, el diálogo le pertenece; sin él, al centro de la pantalla.
        if (dueno is { IsVisible: true })
            w.Owner = dueno;
        else
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Returned unshown for ShowDialog. Without an owner the XAML's CenterOwner has nothing to
        // centre on, which is why CenterScreen is set above.
        return w;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window. Esc reaches Cancelar_Click through IsCancel
    /// and gives false.
    /// </summary>
    private void Accion_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
