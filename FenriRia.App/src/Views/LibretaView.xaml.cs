/*
 * Code-behind for the address-book view: it opens dialogs and passes their results to the
 * LibretaViewModel in DataContext. Each dialog is owned by the containing window, and the view
 * model's async commands run only when the user accepts. Properties builds a PropiedadesViewModel
 * from services in App.Servicios and reloads the list only if that model reports a save. Preview
 * key handling takes Ctrl+F and the up/down arrows over focusable Border cards, and a focused card
 * is selected as if clicked.
 */
using System.Windows;
using System.Windows.Input;
using FenriRia.App.Servicios;
using FenriRia.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FenriRia.App.Views;

/// <summary>Vista de la libreta de direcciones: menú por grupos + equipos a la derecha, barra de búsqueda arriba.</summary>
public partial class LibretaView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Direct cast: if DataContext is null or another type, the handlers that use Vm throw.
    /// </summary>
    private LibretaViewModel Vm => (LibretaViewModel)DataContext;

    public LibretaView() => InitializeComponent();

    private async void NuevoGrupo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DialogoTexto("Nuevo grupo", "Nombre del grupo (ej. Casa, Tienda A)") { Owner = Window.GetWindow(this) }
            .ConBoton("Crear grupo");
        // Valor1 arrives trimmed and non-empty, because DialogoTexto refuses to accept an empty
        // first field.
        if (dlg.ShowDialog() == true)
            await Vm.NuevoGrupoCommand.ExecuteAsync(dlg.Valor1);
    }

    private async void Aprobar_Click(object sender, RoutedEventArgs e)
    {
        // The device comes from the button's Tag; without one the click is ignored.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not DispositivoRegistrado d) return;
        // The Huella code is shown for comparison, and the command runs only if the user confirms.
        if (DialogoConfirmar.Preguntar(Window.GetWindow(this), $"¿Aprobar la computadora «{d.Nombre}»?", "Compara este código con el que aparece en esa computadora. Deben ser exactamente iguales.",
            accion: "Sí, son iguales: aprobar", peligro: false,
            codigo: d.Huella, nota: "Si no coincide, no la apruebes: alguien podría estar intentando agregar una computadora ajena a tu cuenta."))
            await Vm.AprobarCommand.ExecuteAsync(d);
    }

    private async void Propiedades_Click(object sender, RoutedEventArgs e)
    {
        // With no selected device there is nothing to open.
        if (Vm.Seleccionado is null) return;
        var pvm = new PropiedadesViewModel(Vm.Seleccionado, Vm.MisGrupos,
            App.Servicios.GetRequiredService<ApiCuentas>(),
            App.Servicios.GetRequiredService<SesionApp>());
        new PropiedadesWindow(pvm) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Guardado is read after the modal window closes, so the list is reloaded only when
        // changes were saved.
        if (pvm.Guardado)
            await Vm.Cargar();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Ctrl+F enfoca la búsqueda. Va en vista previa y marca Handled.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Buscar.Focus();
            e.Handled = true;
            return;
        }
        // Las flechas arriba/abajo recorren las tarjetas de dispositivo
        // cuando el foco está sobre una de ellas.
        if (e.Key is Key.Down or Key.Up &&
            Keyboard.FocusedElement is System.Windows.Controls.Border tarjeta && tarjeta.Focusable)
        {
            // Focus moves in tab order, to the next or previous focusable element.
            tarjeta.MoveFocus(new TraversalRequest(e.Key == Key.Down
                ? FocusNavigationDirection.Next
                : FocusNavigationDirection.Previous));
            e.Handled = true;
            return;
        }
        // Other keys continue with normal handling.
        base.OnPreviewKeyDown(e);
    }

    // Navegación por teclado: enfocar una tarjeta la selecciona igual que
    // hacer clic.
    private void Fila_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The card's DataContext is the item to select, and CanExecute is checked before Execute.
        if (sender is System.Windows.FrameworkElement fe &&
            fe.DataContext is { } d &&
            Vm.SeleccionarCommand.CanExecute(d))
            Vm.SeleccionarCommand.Execute(d);
    }

    private async void AgregarEquipo_Click(object sender, RoutedEventArgs e)
    {
        // TrimEnd('/') prevents a double slash before "descargar" when the configured server ends
        // in '/'.
        var url = $"{App.Servicios.GetRequiredService<Configuracion>().Servidor.TrimEnd('/')}/descargar/windows8";
        var dlg = new DialogoTexto("Agregar equipo", "ID del equipo (ej. 165 095 546)", "Nombre en tu libreta (opcional)")
        {
            Owner = Window.GetWindow(this)
        }.ConBoton("Agregar")
         .ConEnlace("¿El equipo tiene Windows 8 u 8.1?", "Descarga el instalador para Windows 8", url);
        // Valor2 may be empty because the name field is optional.
        if (dlg.ShowDialog() == true)
            await Vm.AgregarEquipoCommand.ExecuteAsync((dlg.Valor1, dlg.Valor2));
    }
}
