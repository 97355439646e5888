// STAND-IN for WPF-UI (namespace Wpf.Ui), which NuGet does not serve here. It holds only what FenriRia.App uses: plain
// WPF controls with the few properties the app sets, and the theme brushes its XAML asks for.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls
{
    public enum ControlAppearance { Primary, Secondary, Transparent, Danger }

    public enum WindowBackdropType { Mica }

    /// <summary>Los símbolos que usa la app, con su glifo de Segoe Fluent Icons.</summary>
    public enum SymbolRegular
    {
        Info24 = 0xE946, Warning24 = 0xE7BA, Dismiss24 = 0xE711, Delete24 = 0xE74D, Settings24 = 0xE713, History24 = 0xE81C,
        Person24 = 0xE77B, Book24 = 0xE82D, PlugConnected24 = 0xE703, Navigation24 = 0xE700, ArrowSync24 = 0xE895,
        SignOut24 = 0xF3B1, Eye24 = 0xE7B3, Copy24 = 0xE8C8,
    }

    public class FluentWindow : Window
    {
    }

    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(nameof(Appearance),
            typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).Pintar()));

        public Button() => Pintar();

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        void Pintar()
        {
            BorderThickness = new Thickness(Appearance == ControlAppearance.Transparent ? 0 : 1);
            Padding = new Thickness(12, 5, 12, 5);
            switch (Appearance)
            {
                case ControlAppearance.Primary:
                    SetResourceReference(BackgroundProperty, "SystemAccentColorPrimaryBrush");
                    Foreground = Brushes.White;
                    break;
                case ControlAppearance.Danger:
                    Background = new SolidColorBrush(Color.FromRgb(196, 43, 28));
                    Foreground = Brushes.White;
                    break;
                case ControlAppearance.Transparent:
                    Background = Brushes.Transparent;
                    SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
                    break;
                default:
                    SetResourceReference(BackgroundProperty, "ControlFillColorDefaultBrush");
                    SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
                    break;
            }
        }
    }

    /// <summary>Un cuadro de texto que muestra <see cref="PlaceholderText"/> mientras está vacío.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText),
            typeof(string), typeof(TextBox), new PropertyMetadata("", (d, _) => ((TextBox)d).MostrarPista()));

        public TextBox() => Loaded += (_, _) => MostrarPista();

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            MostrarPista();
        }

        void MostrarPista()
        {
            if (!string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(PlaceholderText))
            {
                ClearValue(BackgroundProperty);
                return;
            }
            var pista = new TextBlock { Text = PlaceholderText, Margin = new Thickness(3, 0, 0, 0), Opacity = 0.6 };
            pista.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            Background = new VisualBrush(pista) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
        }
    }

    /// <summary>
    /// Una contraseña: lo escrito queda en <see cref="Password"/> y el cuadro muestra puntos, salvo con
    /// <see cref="IsPasswordRevealed"/>, que la muestra tal cual.
    /// </summary>
    public class PasswordBox : TextBox
    {
        public static readonly DependencyProperty IsPasswordRevealedProperty = DependencyProperty.Register(nameof(IsPasswordRevealed),
            typeof(bool), typeof(PasswordBox), new PropertyMetadata(false, (d, _) => ((PasswordBox)d).Mostrar()));

        string _password = "";
        bool _mostrando;

        public string Password
        {
            get => _password;
            set { _password = value ?? ""; Mostrar(); }
        }

        public bool IsPasswordRevealed
        {
            get => (bool)GetValue(IsPasswordRevealedProperty);
            set => SetValue(IsPasswordRevealedProperty, value);
        }

        void Mostrar()
        {
            _mostrando = true;
            Text = IsPasswordRevealed ? _password : new string('•', _password.Length);
            CaretIndex = Text.Length;
            _mostrando = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!_mostrando)
            {
                if (IsPasswordRevealed) _password = Text;
                else
                {
                    // Lo tecleado sustituye a los puntos en la misma posición de la contraseña.
                    foreach (var c in e.Changes)
                        _password = _password.Remove(c.Offset, Math.Min(c.RemovedLength, _password.Length - c.Offset))
                            .Insert(c.Offset, Text.Substring(c.Offset, c.AddedLength));
                    int cursor = CaretIndex;
                    Mostrar();
                    CaretIndex = cursor;
                }
            }
            base.OnTextChanged(e);
        }
    }

    /// <summary>Un icono: el glifo de <see cref="Symbol"/> en Segoe Fluent Icons.</summary>
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol),
            typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.Info24, (d, _) => ((SymbolIcon)d).Pintar()));

        public SymbolIcon()
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
            Pintar();
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        void Pintar() => Text = ((char)(int)Symbol).ToString();
    }
}

namespace Wpf.Ui.Appearance
{
    using Wpf.Ui.Controls;

    public enum ApplicationTheme { Light, Dark }

    /// <summary>Pone en los recursos de la aplicación los pinceles claros u oscuros que usan las vistas.</summary>
    public static class ApplicationThemeManager
    {
        public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccent = true)
        {
            bool oscuro = theme == ApplicationTheme.Dark;
            var recursos = Application.Current.Resources;
            recursos["ApplicationBackgroundBrush"] = Pincel(oscuro ? "#202020" : "#FAFAFA");
            recursos["ControlFillColorDefaultBrush"] = Pincel(oscuro ? "#2D2D2D" : "#FFFFFF");
            recursos["ControlFillColorSecondaryBrush"] = Pincel(oscuro ? "#323232" : "#F3F3F3");
            recursos["TextFillColorPrimaryBrush"] = Pincel(oscuro ? "#FFFFFF" : "#1B1B1B");
            recursos["TextFillColorSecondaryBrush"] = Pincel(oscuro ? "#C5C5C5" : "#5F5F5F");
        }

        static SolidColorBrush Pincel(string color) => new((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>El color de acento de los controles.</summary>
    public static class ApplicationAccentColorManager
    {
        public static void Apply(Color color, ApplicationTheme theme = ApplicationTheme.Light)
        {
            Application.Current.Resources["SystemAccentColor"] = color;
            Application.Current.Resources["SystemAccentColorPrimaryBrush"] = new SolidColorBrush(color);
        }
    }
}
