/*
 * Runs a caller's setup action on any window, then returns that same window so calls can chain.
 */
using System;
using System.Windows;

namespace FenriRia.App.Views;

internal static class ExtensionesVentana
{
    public static T Con<T>(this T w, Action<T> ajuste) where T : Window
    {
        ajuste(w);
        return w;
    }
}
