/*
 * Each time DataContext becomes a MiCuentaViewModel, the view gives it delegates to read and clear
 * the three password boxes, ask for a text and ask for confirmation, so the view model never
 * touches controls.
 */
using System.Windows.Controls;
using FenriRia.App.ViewModels;
using Wpf.Ui.Controls;

namespace FenriRia.App.Views;

/// <summary>Vista de «Mi cuenta»: datos y cambio de contraseña.</summary>
public partial class MiCuentaView : UserControl
{
    public MiCuentaView()
    {
        InitializeComponent();

        // Las contraseñas son campos del code-behind por motivos de UI.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MiCuentaViewModel vm) return;
            vm.LeerContrasenas = () => (PbActual.Contrasena(), PbNueva.Contrasena(), PbRepetir.Contrasena());
            // The chained assignment clears all three boxes.
            vm.LimpiarContrasenas = () => PbActual.Password = PbNueva.Password = PbRepetir.Password = "";
            vm.PedirTexto = (titulo, actual) =>
            {
                var dlg = new DialogoTexto(titulo, "Ej. Laptop de la oficina, PC de la casa") { Owner = System.Windows.Window.GetWindow(this) }
                    .ConBoton("Guardar");
                // The field is prefilled with the current value and selected, so typing replaces
                // it, and cancelling returns null.
                dlg.Tb1.Text = actual;
                dlg.Tb1.SelectAll();
                return dlg.ShowDialog() == true ? dlg.Valor1 : null;
            };
            vm.Confirmar = (titulo, cuerpo, accion) =>
                DialogoConfirmar.Preguntar(System.Windows.Window.GetWindow(this), titulo, cuerpo, accion, peligro: true);
        };
    }
}
