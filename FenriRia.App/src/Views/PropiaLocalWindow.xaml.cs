using System;
using System.Windows;
using System.Windows.Input;
using FenriRia.App.Servicios;
using FenriRia.Cripto;
using static FenriRia.Cripto.CanalAgente;

namespace FenriRia.App.Views;

/// <summary>
/// La contraseña propia del equipo, con las adicionales (de quien te acompaña) bajo ella.
/// Habla directamente con el servicio por su canal local: es un acto de quien está
/// frente a la máquina, no algo atravesado por la red.
/// </summary>
public partial class PropiaLocalWindow : Window
{
    /// <summary>
    /// Client for the local service channel. Every request below goes through it with its own
    /// timeout, and a null reply means no answer came back.
    /// </summary>
    private readonly ClienteAgente _agente = new ClienteAgente();

    // Lo que el que muestra esta ventana necesita saber al volver: el que entra, o el
    // que se queda esperando, debe releer las contraseñas para dejar de ofrecer un
    // teclado virtual.
    public bool HuboCambios { get; private set; }

    public PropiaLocalWindow()
    {
        InitializeComponent();

        TxtReglas.Text = "De 8 a 64 caracteres, con al menos una letra y un número. "
            + "Solo letras sin acento (A–Z, a–z), números (0–9) y símbolos del teclado "
            + "como ! @ # $ % & * - _ . + = ?  "
            + "No se permiten espacios, ñ ni letras con acento.";

        // The state is asked for only once the window is loaded, with a short 1.5 s wait. A null
        // reply disables adding, and the window stays open showing the notice.
        Loaded += async (_, _) =>
        {
            var datos = await _agente.Pedir(
                new Peticion("estado"), esperaMs: 1500);
            Mostrar(datos);
            TxtNombre.Focus();
        };
    }

    private void Mostrar(Respuesta? r)
    {
        if (r is null)
        {
            TxtEstado.Text = "El servicio de FenriRia no responde en este equipo.";
            PanelAgregar.IsEnabled = BtnAgregar.IsEnabled = false;
            return;
        }

        // A missing list is treated as empty, so the list and the count both show zero.
        Lista.ItemsSource = r.Contrasenas ?? new();

        int n = (r.Contrasenas ?? new()).Count;
        TxtEstado.Text = n == 0
            ? "Todavía no tiene contraseñas adicionales."
            : n == 1
                ? "Tiene 1 contraseña adicional."
                : $"Tiene {n} contraseñas adicionales.";

        // En el tope, el aviso aparece al querer agregar la cuarta y no antes.
        bool tope = n >= 3;
        // At three or more, the add fields and the button are hidden together, and the limit
        // notice takes their place.
        PanelAgregar.Visibility = BtnAgregar.Visibility =
            tope ? Visibility.Collapsed : Visibility.Visible;
        if (tope)
            TxtAviso.Text = $"Ya tiene {3} (el máximo). "
                + "Elimina una para agregar otra.";
    }

    private async void Agregar_Click(object sender, RoutedEventArgs e)
    {
        TxtAviso.Text = "";

        // The checks run in order (name, password rules, then the match), and only the first
        // problem found is shown.
        string? problemaNombre = ReglasContrasena.ValidarNombre(TxtNombre.Text);
        if (problemaNombre is not null) { TxtAviso.Text = problemaNombre; return; }

        string nueva = LeerContrasena.Contrasena(PbNueva);
        string? problemaClave = ReglasContrasena.Validar(nueva);
        if (problemaClave is not null) { TxtAviso.Text = problemaClave; return; }

        if (nueva != LeerContrasena.Contrasena(PbConfirmar))
        {
            TxtAviso.Text = "Las dos contraseñas no coinciden.";
            return;
        }

        // Disabled while the request runs (up to 5 s), so a second click cannot send the same
        // password twice.
        BtnAgregar.IsEnabled = false;
        var r = await _agente.Pedir(
            new Peticion("agregar-contrasena", Propia: nueva,
                                               Nombre: TxtNombre.Text.Trim()),
            esperaMs: 5000);
        // The password fields are cleared whether the request worked or not, while the name is
        // kept so a failed attempt can be retried.
        PbNueva.Password = PbConfirmar.Password = "";
        BtnAgregar.IsEnabled = true;

        if (r?.Ok != true)
        {
            TxtAviso.Text = r?.Error ?? "El servicio de FenriRia no responde en este equipo.";
            return;
        }

        TxtNombre.Text = "";
        HuboCambios = true;
        // A successful reply carries the updated list, so it is shown without asking the service
        // again.
        Mostrar(r);
    }

    private async void Eliminar_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is bound to the entry's Nombre, and a click without a text Tag is
        // ignored.
        if (sender is not FrameworkElement { Tag: string nombre }) return;
        if (!DialogoConfirmar.Preguntar(
                this, $"¿Eliminar la contraseña «{nombre}»?",
                "Ya no se podrá entrar a este equipo escribiéndola.",
                accion: "Eliminar", peligro: true)) return;

        TxtAviso.Text = "";
        var r = await _agente.Pedir(
            new Peticion("quitar-contrasena", Nombre: nombre), esperaMs: 5000);
        if (r?.Ok != true)
        {
            TxtAviso.Text = r?.Error ?? "El servicio de FenriRia no responde en este equipo.";
            return;
        }

        HuboCambios = true;
        Mostrar(r);
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Setting DialogResult closes the dialog, and it tells the caller whether anything was added
    /// or removed.
    /// </summary>
    private void Cerrar_Click(object sender, RoutedEventArgs e)
        => DialogResult = HuboCambios;
}
