using System.Windows;
using FenriRia.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace FenriRia.App.Views;

public partial class MainWindow : FluentWindow
{
    public MainWindow(ShellViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.PedirInicioSesion += correo => AbrirInicioSesion(vm, correo);
        // ContentRendered fires once, after the first render, so AlAbrir runs once and the window
        // is already drawn.
        ContentRendered += async (_, _) => await vm.AlAbrir();
    }

    /// <summary>Abre el inicio de sesión como diálogo sobre la ventana principal;
    /// si se completa, avisa al shell.</summary>
    private async void AbrirInicioSesion(ShellViewModel vm, string? correo)
    {
        var login = App.Servicios.GetRequiredService<LoginViewModel>();
        if (!string.IsNullOrEmpty(correo)) login.Correo = correo; // precarga: no hay que retipearlo
        var dialogo = new LoginWindow(login) { Owner = this };
        // Only a true DialogResult counts as logged in; cancelling or closing leaves the shell as
        // it was.
        if (dialogo.ShowDialog() == true) await vm.AlIniciarSesion();
    }
}
