using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace FenriRia.App.Servicios;

/// <summary>
/// Puentea la preferencia del usuario hacia las dos capas de tema: Wpf.Ui
/// (pintura de la ventana, controles nuevos) y los colores personalizados de
/// Bravator (los controles originales no entienden de temas del sistema).
/// "sistema" sigue a Windows y reacciona en vivo mientras así sea elegido.
/// </summary>
public static class Temas
{
    private static string _elegido = "claro";
    private static ResourceDictionary? _paleta;
    private static bool _escuchando;

    public static void Aplicar(string tema)
    {
        // Any unrecognised value falls back to light.
        _elegido = tema is "oscuro" or "sistema" ? tema : "claro";
        bool oscuro =
            _elegido == "oscuro" || (_elegido == "sistema" && WindowsUsaTemaOscuro());

        var app = Application.Current;
        // Wpf.Ui antes de los colores: su ApplicationThemeManager reinyecta
        // recursos del sistema.
        global::Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
            oscuro
                ? global::Wpf.Ui.Appearance.ApplicationTheme.Dark
                : global::Wpf.Ui.Appearance.ApplicationTheme.Light,
            global::Wpf.Ui.Controls.WindowBackdropType.Mica
        );
        // Y el tinte global de los controles Fluent (activos, foco, selección)
        // se funda con el naranja Bravator de cada modo en vez de ir en azul.
        global::Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
            oscuro
                ? System.Windows.Media.Color.FromRgb(240, 162, 122)
                : System.Windows.Media.Color.FromRgb(122, 46, 20),
            oscuro
                ? global::Wpf.Ui.Appearance.ApplicationTheme.Dark
                : global::Wpf.Ui.Appearance.ApplicationTheme.Light
        );

        // The previous palette is removed first, so repeated calls do not pile up dictionaries.
        if (_paleta is not null)
            app.Resources.MergedDictionaries.Remove(_paleta);
        _paleta = new ResourceDictionary
        {
            Source = new Uri(
                oscuro ? "Theme/BravatorColoresOscuro.xaml" : "Theme/BravatorColores.xaml",
                UriKind.Relative
            ),
        };

        // La paleta tiene que ir antes de los estilos Bravator, así que los
        // estilos se **reinsertan** detrás de ella.
        var estilos = app.Resources.MergedDictionaries.FirstOrDefault(d =>
            d.Source?.OriginalString.EndsWith("BravatorEstilos.xaml") ?? false
        );
        // If the styles are not merged yet, the palette is simply appended.
        if (estilos is null)
        {
            app.Resources.MergedDictionaries.Add(_paleta);
        }
        else
        {
            app.Resources.MergedDictionaries.Remove(estilos);
            app.Resources.MergedDictionaries.Add(_paleta);
            app.Resources.MergedDictionaries.Add(estilos);
        }

        // The handler is attached once; later calls only change _elegido, which the handler reads
        // each time.
        if (_escuchando)
            return;
        _escuchando = true;
        // El cambio claro/oscuro de Windows llega por un mensaje del sistema
        // (WM_SETTINGCHANGE → SystemEvents.UserPreferenceChanged).
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Reapplied only if "sistema" is still chosen when the event arrives, and marshalled
            // to the UI dispatcher.
            if (e.Category == UserPreferenceCategory.General && _elegido == "sistema")
                app.Dispatcher.BeginInvoke(() => Aplicar("sistema"));
        };
    }

    private static bool WindowsUsaTemaOscuro()
    {
        using var k = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"
        );
        // A missing key or a non-integer value counts as light; only 0 means dark.
        return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
    }
}
