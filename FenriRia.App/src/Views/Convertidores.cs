using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenriRia.App.Views;

/// <summary>true → oculto; cualquier otro valor → visible.</summary>
public class InvBoolToVis : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only Collapsed maps back to true; Hidden gives false.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => value is Visibility v && v == Visibility.Collapsed;
}
/// <summary>
/// Negates in both directions; null or any non-bool becomes true.
/// </summary>
public class InvBool : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) => value is not true;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is not true;
}

/// <summary>Texto nulo o en blanco → se oculta (TextBlock opcionales en las filas).</summary>
public class TextoAVis : IValueConverter
{
    /// <summary>
    /// Non-string values also hide, since "as string" yields null.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Cero → visible (p. ej. avisos de lista vacía); cualquier otro valor → oculto.
/// </summary>
public sealed class CeroAVis : IValueConverter
{
    /// <summary>
    /// Only a boxed int zero shows; null, long or other numeric types hide.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int n && n == 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
