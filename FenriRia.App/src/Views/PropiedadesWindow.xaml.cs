using System.Windows;
using System.Windows.Input;
using FenriRia.App.ViewModels;

namespace FenriRia.App.Views;

/// <summary>
/// Ventana de propiedades de una máquina (lapiz en el dashboard).
/// El código vive en el view-model; aquí solo el marco sin barra de Windows y el arrastre.
/// </summary>
public partial class PropiedadesWindow : Window
{
    public PropiedadesWindow(PropiedadesViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // Las dos confirmaciones (quitar la máquina y apagar su contraseña propia)
        // salen por el mismo diálogo de la app.
        vm.Confirmar = (titulo, cuerpo, accion) => DialogoConfirmar.Preguntar(
            this, titulo, cuerpo, accion, peligro: true);
        // Once the machine is removed, this window has nothing left to edit, so it closes.
        vm.Quitado += Close;

        // La propia se lee de los dos campos de aquí: el view-model no ve los controles.
        vm.LeerPropia = () => (LeerContrasena.Contrasena(PropiaNueva),
                                LeerContrasena.Contrasena(PropiaConfirmar));
        // After a successful save, both fields are emptied so the password does not stay typed in
        // the window.
        vm.PropiaGuardada += () =>
        {
            PropiaNueva.Password = PropiaConfirmar.Password = "";
        };
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
