using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace FenriRia.App.Servicios;

/// <summary>
/// Onest (la fuente de la marca) por defecto en toda la aplicación, sin tener
/// que tocar una a una las ventanas que pintan texto.
///
/// Sobrescribir <c>FontFamilyProperty</c> en los tipos raíz afecta también a
/// los herederos. <c>TextElement</c> y <c>TextBlock</c> cubren el texto, y
/// <c>Window</c>, <c>ContextMenu</c> y <c>ToolTip</c> lo heredan a todo lo
/// que tienen dentro.
///
/// <para>
/// La lista termina en <c>Segoe UI</c>: si la fuente incrustada no se
/// resuelve, queda la de Windows.
/// </para>
/// </summary>
internal static class Tipografia
{
    public static void Aplicar()
    {
        // OverrideMetadata can run only once per type, so a second call must not reach it.
        if (_hecho)
            return;
        _hecho = true;

        // Onest solo trae glifos latinos: con esto queda fijado el idioma de
        // la interfaz, y no el del sistema, para el fallback entre scripts.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("es-MX"))
        );

        // La fuente incrustada en el ensamblado y, de respaldo, Segoe UI,
        // que está en todas las máquinas.
        var fuente = new FontFamily(
            new Uri("pack://application:,,,/"),
            "./Fuentes/#Onest, Segoe UI"
        );

        // These two are outside the try because the _hecho guard already prevents a repeat.
        TextElement.FontFamilyProperty.OverrideMetadata(
            typeof(TextElement),
            new FrameworkPropertyMetadata(fuente)
        );
        TextBlock.FontFamilyProperty.OverrideMetadata(
            typeof(TextBlock),
            new FrameworkPropertyMetadata(fuente)
        );

        // OverrideMetadata lanza si el tipo ya tiene metadatos propios para la
        // propiedad: se prueba cada uno por separado y, si falla, se deja pasar.
        foreach (
            var tipo in new[] { typeof(Window), typeof(ContextMenu), typeof(ToolTip) }
        )
        {
            try
            {
                Control.FontFamilyProperty.OverrideMetadata(
                    tipo,
                    new FrameworkPropertyMetadata(fuente, FrameworkPropertyMetadataOptions.Inherits)
                );
            }
            catch (ArgumentException)
            {
                // Se queda la fuente que ya tenía.
            }
        }
    }

    private static bool _hecho;
}
