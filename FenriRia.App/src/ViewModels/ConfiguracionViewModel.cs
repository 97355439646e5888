using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;
using FenriRia.Cripto;

namespace FenriRia.App.ViewModels;

/// <summary>Configuración: calidad de imagen, tema, versión y las contraseñas adicionales de este equipo.</summary>
public partial class ConfiguracionViewModel : ObservableObject
{
    private readonly Preferencias _preferencias;
    private readonly ClienteAgente _agente;

    public ConfiguracionViewModel(Preferencias preferencias, ClienteAgente agente)
    {
        _preferencias = preferencias;
        _agente = agente;
        _calidadImagen = preferencias.CalidadImagen;
        _tema = preferencias.Tema;
    }

    /// <summary>Las calidades en los nombres del motor, y los temas.</summary>
    public IReadOnlyList<string> Calidades { get; } = ["best", "balanced", "low"];
    public IReadOnlyList<string> Temas { get; } = ["claro", "oscuro", "sistema"];

    [ObservableProperty] private string _calidadImagen;
    [ObservableProperty] private string _tema;
    [ObservableProperty] private string? _textoPropia;
    [ObservableProperty] private string? _aviso;

    public string Version => VersionApp.Texto;

    partial void OnCalidadImagenChanged(string value)
    {
        _preferencias.CalidadImagen = value;
        Guardar();
    }

    partial void OnTemaChanged(string value)
    {
        _preferencias.Tema = value;
        Servicios.Temas.Aplicar(value);
        Guardar();
    }

    private void Guardar()
    {
        try { _preferencias.Guardar(); Aviso = null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Aviso = "No se pudieron guardar las preferencias."; }
    }

    /// <summary>Pregunta al servicio cuántas contraseñas adicionales tiene este equipo.</summary>
    public async Task CargarPropia()
    {
        var r = await _agente.Pedir(new CanalAgente.Peticion("estado"));
        TextoPropia = r is not { Ok: true } ? "El servicio de FenriRia no responde en este equipo."
            : (r.Contrasenas?.Count ?? 0) is var n && n == 0 ? "Este equipo no tiene contraseñas adicionales."
            : $"Este equipo tiene {n} de {CanalAgente.MaxContrasenas} contraseñas adicionales.";
    }

    /// <summary>Abre, como administrador, el diálogo de las contraseñas de este equipo y al cerrarlo relee.</summary>
    [RelayCommand]
    private async Task AdministrarPropia()
    {
        if (await RustDesk.ComoAdministrador("--contrasena-propia") is null) Aviso = "Se canceló el permiso de administrador.";
        await CargarPropia();
    }
}
