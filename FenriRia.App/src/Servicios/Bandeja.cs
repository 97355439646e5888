using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace FenriRia.App.Servicios;

/// <summary>
/// Keeps the tray icon and turns the window's X into hide. Only Saliendo lets a close go through,
/// so every real exit path must set it first.
/// </summary>
public sealed class Bandeja : IDisposable
{
    private NotifyIcon? _icono;
    private Window? _ventana;
    private bool _avisoCerrarMostrado;

    /// <summary>True cuando alguien eligió salir de verdad (clic derecho → Salir, o apagado del equipo);
    /// así, no confunde un cierre real con la X de la ventana, que solo esconde la app.</summary>
    public static bool Saliendo { get; private set; }

    /// <summary>Apaga el programa de verdad.</summary>
    public static void SalirDeVerdad()
    {
        // This must be set before Shutdown. Shutdown closes the window and raises Closing, which
        // would otherwise cancel the exit.
        Saliendo = true;
        Application.Current.Shutdown();
    }

    public void Inicializar(Window ventana)
    {
        _ventana = ventana;
        _icono = new NotifyIcon
        {
            Icon = Environment.ProcessPath is { } ruta ? Icon.ExtractAssociatedIcon(ruta) : null,
            Text = "FenriRia",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        _icono.ContextMenuStrip.Items.Add("Abrir FenriRia", null, (_, _) => Mostrar());
        _icono.ContextMenuStrip.Items.Add("Salir", null, (_, _) =>
        {
            // The icon is hidden before shutting down so it does not stay in the tray after the
            // process ends.
            _icono.Visible = false;
            SalirDeVerdad();
        });

        // La X de la ventana esconde el programa, no lo cierra. El cierre real queda en el menú.
        ventana.Closing += (_, e) =>
        {
            // A real exit, from the menu or SessionEnding, lets the close proceed.
            if (Saliendo) return;
            e.Cancel = true;
            if (_avisoCerrarMostrado)
            {
                OcultarSinAviso();
                return;
            }
            // The balloon explaining where the app went is shown once per run. Later Xs hide
            // silently.
            _avisoCerrarMostrado = true;
            Ocultar("FenriRia sigue aquí, junto al reloj. Para cerrarla del todo: clic derecho en el ícono → Salir.");
        };
        // Windows puede apagar la sesión sin pedirle permiso a nadie (actualización, cierre de sesión al log off):
        // ahí no toca retener la salida, solo marcar que no fue una X del usuario.
        Application.Current.SessionEnding += (_, _) => Saliendo = true;
        _icono.DoubleClick += (_, _) => Mostrar();
    }

    public void Ocultar(string mensaje)
    {
        if (_icono is null || _ventana is null) return;
        _icono.Visible = true;
        // The taskbar entry is dropped before hiding so no button is left behind. Mostrar restores
        // it.
        _ventana.ShowInTaskbar = false;
        _ventana.Hide();
        _icono.ShowBalloonTip(4000, "FenriRia", mensaje, ToolTipIcon.None);
    }

    /// <summary>Globo informativo, esté la ventana escondida o no.</summary>
    public void Notificar(string titulo, string mensaje)
    {
        Registro.Escribir($"aviso: {mensaje}");
        if (_icono is null) return;
        _icono.Visible = true;
        _icono.ShowBalloonTip(6000, titulo, mensaje, ToolTipIcon.Info);
    }

    /// <summary>Se inició una sesión con otro equipo y la ventana quedó escondida.</summary>
    public event Action? SesionSalienteIniciada;

    /// <summary>
    /// The window is hidden before the event fires, so handlers already see Escondida as true.
    /// </summary>
    public void OcultarPorConexion(string mensaje)
    {
        Ocultar(mensaje);
        SesionSalienteIniciada?.Invoke();
    }

    /// <summary>Escondida en la bandeja (o ni se ha mostrado), no visible ante la persona.</summary>
    public bool Escondida => _ventana is { IsVisible: false };

    /// <summary>Muestra el ícono de la bandeja sin tocar la ventana (para quien conecta a otro equipo).</summary>
    public void MostrarIcono()
    {
        if (_icono is not null) _icono.Visible = true;
    }

    /// <summary>Esconde la ventana en silencio: la segunda X no vuelve a avisar con el globo.</summary>
    private void OcultarSinAviso()
    {
        if (_icono is null || _ventana is null) return;
        _icono.Visible = true;
        _ventana.ShowInTaskbar = false;
        _ventana.Hide();
    }

    public void Mostrar()
    {
        if (_ventana is null) return;
        _ventana.ShowInTaskbar = true;
        _ventana.Show();
        // Show alone leaves a minimized window minimized. It is restored so Activate brings it to
        // the front.
        if (_ventana.WindowState == WindowState.Minimized)
            _ventana.WindowState = WindowState.Normal;
        _ventana.Activate();
    }

    public void Dispose()
    {
        if (_icono is not null)
        {
            // The icon is hidden before Dispose so it is not left drawn in the tray.
            _icono.Visible = false;
            _icono.Dispose();
        }
    }
}
