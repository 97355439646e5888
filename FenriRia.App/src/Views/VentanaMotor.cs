using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenriRia.App.Servicios;
using Microsoft.Extensions.DependencyInjection;
using Button = System.Windows.Controls.Button;

namespace FenriRia.App.Views;

/// <summary>
/// La ventana de los visores del Motor: cada <see cref="VisorMotor"/> en una pestaña, con su barra (menú de la
/// sesión y Desconectar) y la pantalla completa con su barra flotante.
/// </summary>
public sealed class VentanaMotor : Window
{
    /// <summary>El proceso <c>--visor-intercambio</c>: al cerrar el visor termina el proceso.</summary>
    public static bool ModoIntercambio { get; set; }

    private readonly TabControl _pestanas = new();
    private Window? _barraCompleta;
    private StackPanel? _botonesCompleta;
    private WindowState _estadoAntes;

    private VentanaMotor()
    {
        Title = "FenriRia";
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BravatorSuperficieBrush");
        Content = _pestanas;
        Closed += (_, _) =>
        {
            foreach (var visor in _pestanas.Items.OfType<TabItem>().Select(t => t.Content).OfType<DockPanel>().Select(Visor))
                visor.Cerrar();
            _barraCompleta?.Close();
            if (ModoIntercambio) Application.Current.Shutdown(0);
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _barraCompleta is not null) SalirDePantallaCompleta(); };
    }

    /// <summary>Muestra el visor: en una ventana propia si <paramref name="estrenando"/>; si no, como pestaña de la ventana de visores abierta.</summary>
    public static VentanaMotor Abrir(VisorMotor visor, bool estrenando)
    {
        var ventana = estrenando ? null : Application.Current.Windows.OfType<VentanaMotor>().FirstOrDefault();
        ventana ??= new VentanaMotor();
        ventana.Agregar(visor);
        ventana.Show();
        ventana.Activate();
        return ventana;
    }

    /// <summary>
    /// Abre el visor y espera a que conecte, contando cada paso. Null al conectar; si no, el motivo (también si no
    /// conecta en un minuto, y entonces lo cierra).
    /// </summary>
    public static async Task<string?> AbrirValidando(VisorMotor visor, bool ventanaNueva, Action<string> paso)
    {
        var fin = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        string motivo = visor.Estado;
        void Cambio()
        {
            if (visor.Conectado) { fin.TrySetResult(null); return; }
            // "Desconectado" cierra el intento: el motivo es el último estado que dio antes.
            if (visor.Estado == "Desconectado") { fin.TrySetResult(motivo); return; }
            motivo = visor.Estado;
            paso(visor.Estado);
        }
        visor.EstadoCambiado += Cambio;
        Abrir(visor, ventanaNueva);
        paso(visor.Estado);
        try
        {
            var r = await Task.WhenAny(fin.Task, Task.Delay(TimeSpan.FromMinutes(1)));
            if (r == fin.Task)
            {
                if (fin.Task.Result is not null) Quitar(visor);
                return fin.Task.Result;
            }
            Quitar(visor);
            return "El equipo no contestó en un minuto.";
        }
        finally { visor.EstadoCambiado -= Cambio; }
    }

    /// <summary>Cierra el visor y su pestaña, esté en la ventana que esté.</summary>
    private static void Quitar(VisorMotor visor)
    {
        foreach (var v in Application.Current.Windows.OfType<VentanaMotor>().ToList()) v.CerrarPestana(visor);
    }

    private static VisorMotor Visor(DockPanel panel) => panel.Children.OfType<VisorMotor>().Single();

    private void Agregar(VisorMotor visor)
    {
        var estado = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        estado.SetResourceReference(TextBlock.ForegroundProperty, "BravatorTextoSecundarioBrush");
        var desconectar = new Button { Content = "Desconectar", ToolTip = "Desconectar", Margin = new Thickness(4), Padding = new Thickness(10, 2, 10, 2) };
        desconectar.Click += (_, _) => CerrarPestana(visor);
        var menu = new Menu { VerticalAlignment = VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent };
        menu.Items.Add(MenuSesion(visor));

        var barra = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 2, 4, 2) };
        DockPanel.SetDock(menu, Dock.Left);
        DockPanel.SetDock(desconectar, Dock.Right);
        barra.Children.Add(menu);
        barra.Children.Add(desconectar);
        barra.Children.Add(estado);

        var panel = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        panel.Children.Add(barra);
        panel.Children.Add(visor);

        var pestana = new TabItem { Header = visor.Alias, Content = panel };
        _pestanas.Items.Add(pestana);
        _pestanas.SelectedItem = pestana;
        Title = "FenriRia · " + visor.Alias;

        VentanaCopia? copia = null;
        visor.EstadoCambiado += () => Dispatcher.BeginInvoke(() => estado.Text = visor.Estado + (visor.Pizarra ? " · Modo pizarra" : ""));
        visor.Terminada += () => Dispatcher.BeginInvoke(() => CerrarPestana(visor));
        visor.Notificar += texto => App.Servicios?.GetService<Bandeja>()?.Notificar(visor.Alias, texto);
        visor.Intercambio += (est, motivo) => Dispatcher.BeginInvoke(() =>
            estado.Text = est == "ok" ? "Intercambio de control: el equipo controla esta computadora."
                : "Intercambio de control: " + est + (motivo is null ? "" : " (" + motivo + ")"));
        visor.InfoRecibida += (datos, cifras) => Dispatcher.BeginInvoke(() => MostrarInfo(visor.Alias, datos, cifras));
        visor.ProgresoCopia += m => Dispatcher.BeginInvoke(() =>
        {
            if (m["fin"]?.GetValue<bool>() == true) { copia?.Quitar(); copia = null; return; }
            var titulo = m["titulo"]?.GetValue<string>() ?? "";
            if (m["listo"]?.GetValue<bool>() == true) { copia?.Lista(titulo); copia = null; return; }
            if (copia is null)
            {
                copia = new VentanaCopia(this, visor.Alias, () => visor.Orden("cancelar-copia"));
                copia.Closed += (_, _) => copia = null;
                copia.Show();
            }
            copia.Avance(titulo, m["hecho"]?.GetValue<long>() ?? 0, m["total"]?.GetValue<long>() ?? 0, m["cancelable"]?.GetValue<bool>() ?? false);
        });
    }

    /// <summary>El menú de la sesión, rehecho al abrirse con lo que el visor informa en ese momento.</summary>
    private MenuItem MenuSesion(VisorMotor visor)
    {
        var raiz = new MenuItem { Header = "Sesión" };
        raiz.Items.Add(new MenuItem());
        bool oculta = false;
        raiz.SubmenuOpened += (_, e) =>
        {
            if (e.OriginalSource != raiz) return;
            raiz.Items.Clear();
            void Opcion(MenuItem padre, string texto, Action accion, bool marcada = false)
            {
                var i = new MenuItem { Header = texto, IsCheckable = marcada, IsChecked = marcada };
                i.Click += (_, _) => accion();
                padre.Items.Add(i);
            }
            MenuItem Sub(string texto, IEnumerable<(string Valor, string Texto)> opciones, string actual, string orden)
            {
                var sub = new MenuItem { Header = texto };
                foreach (var (valor, nombre) in opciones) Opcion(sub, nombre, () => visor.Orden(orden, valor), valor == actual);
                return sub;
            }

            Opcion(raiz, "Pantalla completa", PantallaCompleta);
            Opcion(raiz, "Enviar el portapapeles", visor.EnviarPortapapeles);
            Opcion(raiz, "Túneles…", () => new VentanaTunel(visor) { Owner = this }.Show());
            Opcion(raiz, "Información del equipo", () => visor.Orden("info"));
            // Las teclas que esta computadora se queda: abajo en orden y arriba al revés.
            var teclas = new MenuItem { Header = "Teclas" };
            foreach (var (texto, vks) in new (string, int[])[] { ("Ctrl+Alt+Supr", [0x11, 0x12, 0x2E]), ("Windows", [0x5B]), ("Alt+Tab", [0x12, 0x09]), ("Impr Pant", [0x2C]) })
                Opcion(teclas, texto, () =>
                {
                    foreach (var vk in vks) visor.Tecla(vk, true);
                    foreach (var vk in Enumerable.Reverse(vks)) visor.Tecla(vk, false);
                });
            raiz.Items.Add(teclas);
            Opcion(raiz, "Ocultar la imagen", () => visor.OcultarImagen(oculta = !oculta), oculta);
            raiz.Items.Add(new Separator());
            if (visor.Monitores.Count > 1)
                raiz.Items.Add(Sub("Pantalla", visor.Monitores.Select(m => (m.N.ToString(), $"{m.N}: {m.Ancho} × {m.Alto}{(m.Principal ? " (principal)" : "")}")),
                    visor.MonitorActual.ToString(), "monitor"));
            raiz.Items.Add(Sub("Calidad", [("auto", "Automática"), ("alta", "Alta"), ("equilibrada", "Equilibrada"), ("baja", "Baja")], visor.Calidad, "calidad"));
            raiz.Items.Add(Sub("Vista", [("original", "Original"), ("ajustar", "Ajustar a la ventana")], visor.Vista, "vista"));
            raiz.Items.Add(Sub("Portapapeles", [("auto", "En los dos sentidos"), ("tu-equipo", "De aquí al equipo"), ("equipo-tu", "Del equipo a aquí")],
                visor.ModoPortapapeles, "portapapeles"));
            Opcion(raiz, "Sonido", () => visor.Orden("audio", !visor.Audio), visor.Audio);
            Opcion(raiz, "Pantalla del equipo a oscuras", () => visor.Orden("pantalla-negra", !visor.PantallaNegra), visor.PantallaNegra);
            if (visor.Intercambiado || !ModoIntercambio) raiz.Items.Add(new Separator());
            if (visor.Intercambiado) Opcion(raiz, "Recuperar el control", visor.RecuperarControl);
            // El proceso --visor-intercambio no tiene los servicios de la app con que se pide el intercambio.
            else if (!ModoIntercambio) Opcion(raiz, "Intercambiar el control", async () =>
            {
                if (await visor.IntercambiarControl() is { } error)
                    MessageBox.Show(this, error, "Intercambio de control", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        };
        return raiz;
    }

    private void CerrarPestana(VisorMotor visor)
    {
        var pestana = _pestanas.Items.OfType<TabItem>().FirstOrDefault(t => t.Content is DockPanel p && p.Children.Contains(visor));
        if (pestana is null) return;
        visor.Cerrar();
        ((DockPanel)pestana.Content).Children.Remove(visor);
        _pestanas.Items.Remove(pestana);
        if (_pestanas.Items.Count == 0) Close();
    }

    private void MostrarInfo(string alias, JsonNode datos, JsonNode? cifras)
    {
        var opciones = new JsonSerializerOptions { WriteIndented = true };
        var texto = datos.ToJsonString(opciones) + (cifras is null ? "" : Environment.NewLine + cifras.ToJsonString(opciones));
        new Window
        {
            Owner = this,
            Title = "Información de " + alias,
            Width = 520,
            Height = 480,
            Content = new TextBox { Text = texto, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        }.Show();
    }

    private VisorMotor? VisorActual => (_pestanas.SelectedItem as TabItem)?.Content is DockPanel p ? Visor(p) : null;

    /// <summary>Pantalla completa: la ventana sin bordes y una barra flotante propia, plegable, con Desconectar.</summary>
    private void PantallaCompleta()
    {
        if (_barraCompleta is not null || VisorActual is not { } visor) return;
        _estadoAntes = WindowState;
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;

        var encabezado = new Border { ToolTip = "Arrastra para mover la barra", Padding = new Thickness(12, 4, 12, 4), Cursor = Cursors.SizeAll,
            Child = new TextBlock { Text = visor.Alias, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White } };
        var salir = new Button { Content = "Salir de pantalla completa", Margin = new Thickness(4) };
        salir.Click += (_, _) => SalirDePantallaCompleta();
        var desconectar = new Button { Content = "Desconectar", ToolTip = "Desconectar", Margin = new Thickness(4) };
        desconectar.Click += (_, _) => { SalirDePantallaCompleta(); CerrarPestana(visor); };
        var botones = _botonesCompleta = new StackPanel { Orientation = Orientation.Horizontal, Children = { salir, desconectar } };
        var plegar = new Button { Content = "▾", Margin = new Thickness(4), ToolTip = "Plegar o desplegar la barra" };
        plegar.Click += (_, _) => botones.Visibility = botones.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        _barraCompleta = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 27, 12)),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { encabezado, botones, plegar } },
        };
        encabezado.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) _barraCompleta.DragMove(); };
        _barraCompleta.Loaded += (_, _) =>
        {
            _barraCompleta.Left = Left + (ActualWidth - _barraCompleta.ActualWidth) / 2;
            _barraCompleta.Top = Top;
        };
        _barraCompleta.Show();
        visor.Enfocar();
    }

    private void SalirDePantallaCompleta()
    {
        _barraCompleta?.Close();
        _barraCompleta = null;
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = _estadoAntes;
    }

    /// <summary>Para las capturas: pantalla completa con la barra plegada o desplegada.</summary>
    internal void PantallaCompletaDesarrollo(bool desplegada)
    {
        PantallaCompleta();
        if (_botonesCompleta is not null) _botonesCompleta.Visibility = desplegada ? Visibility.Visible : Visibility.Collapsed;
    }
}
