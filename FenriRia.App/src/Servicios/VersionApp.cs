/*
 * Builds a short version label for display from the running assembly's version number.
 */
using System.Reflection;

namespace FenriRia.App.Servicios;

/// <summary>Versión para mostrarla al usuario.</summary>
public static class VersionApp
{
    public static string Texto { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"v{v.Major}.{v.Minor}.{v.Build}"
            : "";
}
