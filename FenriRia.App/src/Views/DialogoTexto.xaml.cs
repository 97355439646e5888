using System.Windows;
using System.Windows.Input;

namespace FenriRia.App.Views;

/// <summary>
/// Diálogo modal para pedir 1 o 2 valores al usuario. Enter equivale a
/// «Aceptar» y Escape cancela.
/// </summary>
public partial class DialogoTexto : Window
{
    /// <summary>
    /// Set once in the constructor. It decides which of Tb1 or Pb1 is focused, validated and read
    /// by Valor1.
    /// </summary>
    private readonly bool _contrasena;
    private string? _url;

    /// <param name="contrasena">Si <see langword="true"/>, la pista 1 es una
    /// contraseña con botón de mostrar/ocultar.</param>
    public DialogoTexto(string titulo, string pista1, string? pista2 = null,
        bool contrasena = false)
    {
        InitializeComponent();
        TxtTitulo.Text = titulo;

        _contrasena = contrasena;
        if (contrasena)
        {
            Tb1.Visibility = Visibility.Collapsed;
            Pb1.Visibility = Visibility.Visible;
            Pb1.PlaceholderText = pista1;
        }
        else
            Tb1.PlaceholderText = pista1;

        if (pista2 is null) Tb2.Visibility = Visibility.Collapsed;
        else Tb2.PlaceholderText = pista2;

        // Focus is applied on Loaded because the fields cannot take focus before the window is
        // shown.
        Loaded += (_, _) => { if (_contrasena) Pb1.Focus(); else Tb1.Focus(); };
    }

    /// <summary>Elegancia: texto de ayuda secundario entre el título y los campos.</summary>
    public DialogoTexto ConAyuda(string texto)
    {
        TxtAyuda.Text = texto;
        TxtAyuda.Visibility = Visibility.Visible;
        return this;
    }

    /// <summary>Elegancia: texto del botón principal.</summary>
    public DialogoTexto ConBoton(string texto)
    {
        BtnAceptar.Content = texto;
        return this;
    }

    /// <summary>Elegancia: enlace en línea bajo los campos («... con <enlace> (depende de ...)»).</summary>
    public DialogoTexto ConEnlace(string texto, string enlace, string url)
    {
        // The trailing space keeps the lead text from running into the link run.
        RunEnlaceTexto.Text = texto + " ";
        RunEnlace.Text = enlace;
        _url = url;
        TxtEnlace.Visibility = Visibility.Visible;
        return this;
    }

    private void Enlace_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute must be true so the URL opens in the default browser. Without it,
        // Process.Start tries to run the URL as an executable.
        if (_url is not null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url) { UseShellExecute = true });
    }

    /// <summary>Valor del primer campo (o contraseña si el diálogo es de contraseña).</summary>
    public string Valor1 => _contrasena ? Pb1.Contrasena() : Tb1.Text.Trim();

    /// <summary>Valor del segundo campo. Vacío si el diálogo no tiene segundo campo.</summary>
    public string Valor2 => Tb2.Text.Trim();

    private void Aceptar_Click(object sender, RoutedEventArgs e)
    {
        // An empty first field keeps the dialog open and refocuses it. The second field is
        // optional and never checked. Text is trimmed, so whitespace counts as empty, but a
        // password is not trimmed.
        if (Valor1.Length == 0)
        {
            if (_contrasena) Pb1.Focus(); else Tb1.Focus();
            return;
        }
        // Setting DialogResult closes the modal window and makes ShowDialog return this value.
        DialogResult = true;
    }
    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Tb_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same empty-field check as the Accept button.
        if (e.Key == Key.Enter) Aceptar_Click(sender, e);
        else if (e.Key == Key.Escape) DialogResult = false;
    }
}
