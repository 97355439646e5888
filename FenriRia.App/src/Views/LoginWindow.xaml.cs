using System.Windows;
using System.Windows.Input;
using FenriRia.App.ViewModels;
using Wpf.Ui.Controls;

namespace FenriRia.App.Views;

/// <summary>
/// Ventana de inicio de sesión en dos pasos (correo y contraseña, luego
/// código). Al completar la verificación, <see cref="LoginViewModel.Completado"/>
/// la cierra con resultado <see langword="true"/>.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // La contraseña vive en el code-behind:
        // <c>PasswordBox.Password</c> no es dependency property, y el ViewModel pide
        // leerla cuando el usuario pulsa Ingresar.
        vm.LeerContrasena = () => PbContrasena.Contrasena();
        // The password is cleared before setting DialogResult, which closes the window.
        vm.Completado += () =>
        {
            PbContrasena.Password = ""; // limpiar antes de cerrar
            DialogResult = true;
        };

        // Al pasar del paso 1 al 2, pasa el foco al campo del código. El
        // <c>BeginInvoke</c> es necesario: la visibilidad se aplica durante
        // <c>PropertyChanged</c>, cuando el campo todavía puede estar oculto y
        // <c>Focus()</c> no tendría efecto.
        vm.PropertyChanged += (_, e) =>
        {
            // Only a change of Paso to a step other than the email one moves focus to the code.
            if (e.PropertyName == nameof(LoginViewModel.Paso) && !vm.EnCorreo)
                Dispatcher.BeginInvoke(() => TbCodigo.Focus());
        };

        // Foco inicial: correo si está vacío, contraseña si no.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(vm.Correo)) TbCorreo.Focus();
            else PbContrasena.Focus();
        };
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the mouse button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// The custom close button reports false to whoever opened the window.
    /// </summary>
    private void Cerrar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Contrasena_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password field behaves like the Ingresar button.
        if (e.Key == Key.Enter) _vm.IngresarCommand.Execute(null);
    }

    private void Codigo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _vm.VerificarCommand.Execute(null);
    }
}
