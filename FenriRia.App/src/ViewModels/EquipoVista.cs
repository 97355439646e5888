using CommunityToolkit.Mvvm.ComponentModel;

using FenriRia.App.Servicios;

namespace FenriRia.App.ViewModels;

/// <summary>Vista de una tarjeta de la Libreta sobre <see cref="EntradaLibretaDto"/>: etiquetas en español,
/// ID de RustDesk a grupos y un estado que el técnico entiende.</summary>
public partial class EquipoVista : ObservableObject
{
    public EquipoVista(EntradaLibretaDto e) { Datos = e; }

    public EntradaLibretaDto Datos { get; private set; }

    public void Actualizar(EntradaLibretaDto d)
    {
        // Nothing is raised when the new entry equals the current one by ==.
        if (d == Datos) return;
        Datos = d;
        // Every property derives from Datos, so an empty name tells bindings that all of them
        // changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Título de la tarjeta y etiqueta de las vistas sencillas.</summary>
    public string Alias => Datos.Alias;
    /// <summary>
    /// Empty or null parts are dropped so no stray separator shows.
    /// </summary>
    public string Subtitulo => string.Join(" · ", new[] { Datos.Hostname, Datos.SistemaOperativo }.Where(x => !string.IsNullOrEmpty(x)));
    public string Id => InicioViewModel.FormatearId(Datos.RustDeskId);
    public bool EnLinea => Datos.EnLinea;
    /// <summary>
    /// A last-seen time before the year 2000, such as a default DateTime, means the equipment never
    /// connected.
    /// </summary>
    public string Estado => Datos.EnLinea ? "En línea"
        : Datos.UltimaVez.Year < 2000 ? "Nunca se ha conectado"
        : $"Desconectado · {Datos.UltimaVez.ToLocalTime():dd MMM, HH:mm}";
    /// <summary>
    /// Uses the same year-2000 threshold as Estado.
    /// </summary>
    public string UltimaConexion => Datos.UltimaVez.Year < 2000 ? "—" : Datos.UltimaVez.ToLocalTime().ToString("dd MMM yyyy, HH:mm");

    /// <summary>Cómo está guardada la contraseña de esta máquina: «Generada por el sistema», «Personalizada (oculta)»…</summary>
    public string ModoContrasena => Datos.Modo switch
    {
        0 => "Generada por el sistema",
        1 => "Personalizada (oculta)",
        _ => "Sin contraseña guardada",
    };

    /// <summary>Lo que el técnico puede hacer con esta máquina: «Eres el dueño», «Puedes controlar», «Solo ver»…
    /// Si no se conoce, «Agregado por ID».</summary>
    public string Permiso => Datos.Permiso switch
    {
        2 => "Eres el dueño",
        1 => "Puedes controlar",
        0 => "Solo ver",
        _ => "Agregado por ID",
    };

    /// <summary>El acceso remoto solo funciona contra computadoras `Windows` por ahora.</summary>
    public bool EsWindows => (Datos.SistemaOperativo ?? "Windows").Contains("Windows", StringComparison.OrdinalIgnoreCase);

    /// <summary>El equipo admite la conexión por el Motor Bravator.</summary>
    public bool MotorHabilitado => Datos.MotorHabilitado;

    /// <summary>El Agente del Motor Bravator está en línea.</summary>
    public bool MotorEnLinea => Datos.MotorEnLinea;

    /// <summary>Verdadero mientras esta tarjeta está seleccionada.</summary>
    [ObservableProperty] private bool _esSeleccionado;
}
