using System.Windows;
using System.Windows.Controls;
using FenriRia.App.Servicios;
using Button = System.Windows.Controls.Button;

namespace FenriRia.App.Views;

/// <summary>
/// Los túneles de un visor: puertos de esta computadora que llevan a un equipo de la red de allá. Lista los abiertos,
/// abre uno nuevo y cierra el elegido.
/// </summary>
public sealed class VentanaTunel : Window
{
    private readonly TunelesLocales _tuneles;
    private readonly ListView _lista = new() { Height = 180 };
    private readonly TextBlock _aviso = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>Una fila: los datos del túnel como propiedades, que es lo que enlaza la lista.</summary>
    private sealed record Fila(string Id, int PuertoLocal, string Destino, string Estado, int Conexiones, string Bytes);

    public VentanaTunel(VisorMotor visor)
    {
        _tuneles = visor.Tuneles;
        Title = "Túneles · " + visor.Alias;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(BackgroundProperty, "BravatorSuperficieBrush");
        SetResourceReference(ForegroundProperty, "BravatorTextoBrush");

        var columnas = new GridView();
        foreach (var (titulo, campo) in new[] { ("Puerto local", nameof(Fila.PuertoLocal)), ("Destino", nameof(Fila.Destino)),
                     ("Estado", nameof(Fila.Estado)), ("Conexiones", nameof(Fila.Conexiones)), ("Datos", nameof(Fila.Bytes)) })
            columnas.Columns.Add(new GridViewColumn { Header = titulo, DisplayMemberBinding = new System.Windows.Data.Binding(campo) });
        _lista.View = columnas;

        var puertoLocal = new TextBox { Width = 80, ToolTip = "Puerto de esta computadora" };
        var host = new TextBox { Width = 180, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Nombre o IP del equipo en la red de allá" };
        var puertoDestino = new TextBox { Width = 80, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Puerto de destino" };
        var abrir = new Button { Content = "Abrir", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
        abrir.Click += (_, _) =>
        {
            _aviso.Text = int.TryParse(puertoLocal.Text, out var pl) && int.TryParse(puertoDestino.Text, out var pd)
                ? _tuneles.Abrir(pl, host.Text, pd) ?? ""
                : "Puerto inválido.";
            Refrescar();
        };
        var cerrar = new Button { Content = "Cerrar el túnel elegido", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        cerrar.Click += (_, _) => { if (_lista.SelectedItem is Fila f) _tuneles.Cerrar(f.Id); };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                _lista,
                cerrar,
                new TextBlock { Text = "Nuevo túnel: puerto local, destino y puerto de destino", Margin = new Thickness(0, 12, 0, 4) },
                new StackPanel { Orientation = Orientation.Horizontal, Children = { puertoLocal, host, puertoDestino, abrir } },
                _aviso,
            },
        };

        Action cambio = () => Dispatcher.BeginInvoke(Refrescar);
        Action<string> aviso = texto => Dispatcher.BeginInvoke(() => _aviso.Text = texto);
        _tuneles.Cambio += cambio;
        _tuneles.Aviso += aviso;
        Closed += (_, _) => { _tuneles.Cambio -= cambio; _tuneles.Aviso -= aviso; };
        Refrescar();
    }

    private void Refrescar() => _lista.ItemsSource = _tuneles.Lista
        .Select(t => new Fila(t.Id, t.PuertoLocal, $"{t.Host}:{t.PuertoDestino}", t.Estado, t.Conexiones, $"{t.Bytes / 1024.0:N0} KB"))
        .ToList();
}
