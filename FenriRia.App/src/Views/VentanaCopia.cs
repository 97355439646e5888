using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace FenriRia.App.Views;

/// <summary>
/// La copia de archivos: una mini ventana chica que no choca con nada, parecida a la de
/// los avisos del sistema. Al principio muestra el avance de lo que se copia y, cuando
/// termina, se queda un rato con un "X archivos copiados"; luego (o con el boton de la X)
/// sale sola. No es modal ni roba el foco, para poder seguir trabajando mientras copia.
/// </summary>
public sealed class VentanaCopia : Window
{
    private readonly TextBlock _titulo;
    private readonly TextBlock _archivo;
    private readonly ProgressBar _barra;
    private readonly Button _cerrar;
    private readonly Action _cancelar;
    private bool _terminada;

    /// <summary>
    /// Parte el titulo de la copia en el apartado (recibir, enviar o copiando) y el archivo.
    /// </summary>
    private static (string, string) Partes(string titulo)
    {
        // "a esta computadora" is checked first, so a title that holds both phrases counts as
        // receiving. For example, "Recibiendo a esta computadora (2 de 5): foto.jpg" gives
        // "Recibir portapapeles" and "foto.jpg (2 de 5)".
        string apartado = titulo.Contains("a esta computadora", StringComparison.OrdinalIgnoreCase)
            ? "Recibir portapapeles"
            : titulo.Contains("al equipo", StringComparison.OrdinalIgnoreCase)
                ? "Enviar portapapeles"
                : "Copiando";

        // Lo que sigue al primer ": " es el archivo; si el titulo trae "(n de m)", el
        // conteo se le agrega al final.
        int corte = titulo.IndexOf(": ", StringComparison.Ordinal);
        // With no ": " in the title, the whole title is taken as the file text.
        string resto = corte >= 0 ? titulo[(corte + 2)..] : titulo;

        string archivo = resto;
        // The count is searched in the whole title, so it is kept even when it comes before the ":
        // ".
        var m = Regex.Match(titulo, @"\((\d+ de \d+)\)");
        if (m.Success) archivo = $"{resto} ({m.Groups[1].Value})";

        return (apartado, archivo);
    }

    public VentanaCopia(Window? dueno, string alias, Action cancelar)
    {
        _cancelar = cancelar;
        Owner = dueno;
        Title = "Copia de archivos · " + alias;
        WindowStyle = WindowStyle.None;
        // A transparent window needs WindowStyle None, and it lets the rounded border and its
        // shadow show. The border's 8 px margin leaves room for the shadow.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The window is not activated when shown, so typing elsewhere is not interrupted. Topmost
        // keeps it above other windows.
        ShowActivated = false;
        Topmost = true;
        Width = 340;
        SizeToContent = SizeToContent.Height;

        // Los colores salen del tema por referencia de recurso, asi siguen al tema vivo.
        _titulo = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _titulo.SetResourceReference(TextBlock.ForegroundProperty, "BravatorTextoBrush");

        _archivo = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _archivo.SetResourceReference(TextBlock.ForegroundProperty, "BravatorTextoSecundarioBrush");

        // A maximum of 1000 gives tenths of a percent, so the value is the fraction times 1000.
        _barra = new ProgressBar
        {
            Height = 4,
            Minimum = 0,
            Maximum = 1000,
            Margin = new Thickness(0, 8, 0, 0),
            BorderThickness = new Thickness(0),
        };
        _barra.SetResourceReference(Control.ForegroundProperty, "BravatorProgresoBrush");
        _barra.SetResourceReference(Control.BackgroundProperty, "BravatorBordeBrush");

        // La X: discreta, sin borde, cuadrada de 32 px con el icono a tamaño fijo. Mientras
        // se copia cancela la copia; cuando ya termino solo cierra la mini ventana.
        _cerrar = new Button
        {
            Appearance = ControlAppearance.Transparent,
            Width = 32,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Cancelar la copia",
            Content = new SymbolIcon { Symbol = SymbolRegular.Dismiss24, FontSize = 14 },
        };
        _cerrar.SetResourceReference(Control.ForegroundProperty, "BravatorTextoSecundarioBrush");
        AutomationProperties.SetName(_cerrar, "Cancelar la copia");

        var panel = new StackPanel();
        panel.Children.Add(_titulo);
        panel.Children.Add(_archivo);
        panel.Children.Add(_barra);

        // El panel y la X se acomodan en dos columnas: el texto largo se recorta con sus
        // puntos y la X queda a la derecha, sin pisar nada.
        var grilla = new Grid();
        grilla.ColumnDefinitions.Add(new ColumnDefinition());
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.Children.Add(panel);
        Grid.SetColumn(_cerrar, 1);
        // The negative margins pull the X up and to the right, into the border's padding.
        _cerrar.Margin = new Thickness(8, -6, -8, 0);
        grilla.Children.Add(_cerrar);

        // Before the end, the window is marked as finished first, so progress that arrives late is
        // ignored. Then the copy is cancelled and the window closes.
        _cerrar.Click += (_, _) =>
        {
            if (_terminada) { Close(); return; }
            _terminada = true;
            _cancelar();
            Close();
        };

        // La cascara: borde redondeado con sombra propia, fondo y borde del tema. Es el
        // unico contenido y la ventana toma su alto.
        var borde = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 12, 12),
            Margin = new Thickness(8),
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 2,
                Opacity = 0.22,
                Color = Color.FromRgb(59, 18, 6),
            },
            Child = grilla,
        };

        borde.SetResourceReference(Border.BackgroundProperty, "BravatorSuperficieBrush");
        borde.SetResourceReference(Border.BorderBrushProperty, "BravatorBordeBrush");
        Content = borde;

        // The position depends on the actual size, which is only known after layout and changes
        // whenever the content changes its height.
        Loaded += (_, _) => Acomodar();
        SizeChanged += (_, _) => Acomodar();
    }

    /// <summary>
    /// La mini ventana abajo a la derecha, sobre el area de trabajo del monitor de su dueño
    /// (y la pantalla principal si no hay).
    /// </summary>
    private void Acomodar()
    {
        // El area de trabajo del monitor viene en px fisicos; se pasa a unidades WPF con
        // la escala del dueño.
        var area = SystemParameters.WorkArea;
        // Without an owner, the primary work area in WPF units is used. With one, the monitor
        // holding the owner is taken in physical pixels and divided by the owner's DPI scale. For
        // example, at 150%, 1920×1040 px becomes 1280×693.3.
        if (Owner is { } dueno)
        {
            var enPx = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(dueno).Handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(dueno);
            area = new Rect(enPx.Left / dpi.DpiScaleX, enPx.Top / dpi.DpiScaleY,
                            enPx.Width / dpi.DpiScaleX, enPx.Height / dpi.DpiScaleY);
        }
        const double margen = 8;

        // The window sits 8 units in from the bottom-right corner of the work area.
        Left = area.Right - ActualWidth - (margen);
        Top = area.Bottom - ActualHeight - (margen);
    }

    /// <summary>
    /// Avisa el avance o el fin. El titulo (hacia o desde y cuantos) se rotula arriba y
    /// el archivo va debajo.
    /// </summary>
    public void Avance(string titulo, long hecho, long total, bool cancelable)
    {
        // Once the copy has finished or been cancelled, late progress is dropped so it cannot
        // overwrite the confirmation.
        if (_terminada) return;

        // A total of zero or less shows 0, and progress beyond the total is capped at 1. For
        // example, 2.5 of 10 gives 0.25, which shows "25 %" and a bar value of 250. Rounding down
        // keeps 99.9 showing as 99 rather than 100.
        double frac = total > 0 ? Math.Clamp((double)hecho / total, 0, 1) : 0;
        (string apartado, string archivo) = Partes(titulo);
        _titulo.Text = $"{apartado} - {Math.Floor(frac * 100)} %";
        _archivo.Text = archivo;
        _barra.Value = frac * 1000;

        // When the copy cannot be cancelled, the X is disabled.
        _cerrar.IsEnabled = cancelable;
    }

    /// <summary>
    /// La copia termino: la mini ventana muestra la confirmacion, se queda un instante y
    /// luego cierra sola. La X cierra al instante si se aprieta antes de que se acabe el tiempo.
    /// </summary>
    public void Lista(string titulo)
    {
        // Marked as finished, so further progress is ignored and the X only closes the window.
        _terminada = true;
        _titulo.Text = titulo;
        _barra.Value = _barra.Maximum;
        _cerrar.IsEnabled = true;
        _cerrar.ToolTip = "Cerrar";
        AutomationProperties.SetName(_cerrar, "Cerrar");

        var cerrarSolo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        cerrarSolo.Tick += (_, _) =>
        {
            // The timer is stopped before closing, so it fires only once.
            cerrarSolo.Stop();
            Close();
        };
        cerrarSolo.Start();
    }

    /// <summary>Se cierra al instante (p. ej. si el archivo no se pudo copiar y se muestra el error).</summary>
    public void Quitar()
    {
        // Marked as finished, so progress that arrives after this is ignored.
        _terminada = true;
        Close();
    }
}
