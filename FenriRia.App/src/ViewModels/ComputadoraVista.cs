/*
 * Wraps a registered device for the "Mis computadoras" list, turning its raw state into a label
 * and deciding which actions the row offers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;

namespace FenriRia.App.ViewModels;

/// <summary>
/// Un equipo registrado tal como se muestra en "Mis computadoras".
/// </summary>
public record ComputadoraVista(DispositivoRegistrado Datos, bool EsEsta)
{
    public string Nombre => Datos.Nombre ?? "—";
    public string Huella => Datos.Huella;
    /// <summary>
    /// Any state other than "Aprobado" or "Pendiente" is shown as revoked, including an unknown or
    /// null one.
    /// </summary>
    public string EstadoTexto => Datos.Estado switch
    {
        "Aprobado" => "Aprobada",
        "Pendiente" => "Pendiente de aprobar",
        _ => "Revocada",
    };
    /// <summary>
    /// The machine running the app is never revocable from here, even when approved.
    /// </summary>
    public bool Revocable => !EsEsta && Datos.Estado != "Revocado";
    public bool Renombrable => Datos.Estado != "Revocado";
    public string Alta => Datos.CreadoEn is { } a
        ? $"Desde {a.ToLocalTime():dd MMM yyyy}"
        : "";
}
