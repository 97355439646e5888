/*
 * View model for a device's properties window, holding four tabs (general, saved password,
 * sharing, history) that are switched through Pestana. Opening a tab triggers its own load from
 * ApiCuentas, and every remote action goes through Ejecutar, which drives Ocupado and turns API or
 * cryptographic failures into Aviso. The saved-password and sharing flows use the current
 * computer's Dispositivo and the session keys from SesionApp to wrap, open and sign secrets before
 * anything reaches the API. The host window supplies the Confirmar and LeerPropia callbacks and
 * listens for Guardado, Quitado and PropiaGuardada.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;
using FenriRia.Cripto;

namespace FenriRia.App.ViewModels;

/// <summary>«Propiedades» de un equipo: lo que más usamos, sin sacar al operador de la ventana.
/// General edita alias y grupo; Compartir lista a quién tiene acceso (solo el dueño manda
/// compartir) y permite agregar o quitar, como en Anydesk.</summary>
public partial class PropiedadesViewModel : ObservableObject
{
    private readonly ApiCuentas _api;
    private readonly SesionApp _sesion;
    private readonly EquipoVista _equipo;

    /// <summary>
    /// Accepted values are "general", "contrasena", "compartir" and "historial"; any other string
    /// leaves all four En* flags false.
    /// </summary>
    [ObservableProperty] private string _pestana = "general";

    // La propia se lee de la nube al abrir la pestaña.
    public bool PropiaCargada { get; private set; }
    /// <summary>
    /// Raises the four En* notifications so the view swaps panels, clears any previous message,
    /// then starts the new tab's load without awaiting it.
    /// </summary>
    partial void OnPestanaChanged(string value)
    {
        OnPropertyChanged(nameof(EnGeneral));
        OnPropertyChanged(nameof(EnContrasena));
        OnPropertyChanged(nameof(EnCompartir));
        OnPropertyChanged(nameof(EnHistorial));
        Aviso = null;
        // The access list is loaded only for the owner; for others Accesos stays as it was, which
        // is empty unless it was filled earlier.
        if (value == "compartir" && EsDueno) _ = CargarAccesos();
        if (value == "contrasena") _ = CargarPropia();
        if (value != "contrasena") PropiaVisible = null; // no dejar una contraseña visible atrás
        if (value == "historial") _ = CargarHistorial();
    }

    [ObservableProperty] private string _alias;
    [ObservableProperty] private string? _notas;
    [ObservableProperty] private string _correoCompartir = "";
    [ObservableProperty] private GrupoDto _grupo;
    [ObservableProperty] private string? _aviso;
    [ObservableProperty] private bool _ocupado;

    public EquipoVista Equipo => _equipo;
    public ObservableCollection<AccesoDto> Accesos { get; } = [];
    public ObservableCollection<ConexionDto> HistorialEquipo { get; } = [];
    public List<GrupoDto> Grupos { get; }

    /// <summary>
    /// True only when Permiso is exactly 2; every other value counts as not the owner.
    /// </summary>
    public bool EsDueno => _equipo.Datos.Permiso == 2;
    public bool NoEsDueno => !EsDueno;
    public string Titulo => _equipo.Alias;
    public string Sistema => _equipo.Datos.SistemaOperativo ?? "—";
    public string NombreEquipo => _equipo.Datos.Hostname ?? "—";
    // Compartir lo verá en su libreta: es una confianza prestada que se puede quitar.
    public int PermisoCompartir => 1;
    public bool EnGeneral => Pestana == "general";
    public bool EnContrasena => Pestana == "contrasena";
    public bool EnCompartir => Pestana == "compartir";
    public bool EnHistorial => Pestana == "historial";
    public bool HistorialVacio => HistorialEquipo.Count == 0;

    public PropiedadesViewModel(EquipoVista equipo, IEnumerable<GrupoDto> grupos,
        ApiCuentas api, SesionApp sesion)
    {
        _equipo = equipo;
        _api = api;
        _sesion = sesion;
        _alias = equipo.Datos.Alias;
        _notas = equipo.Datos.Notas ?? "";
        // A synthetic entry with Id 0 is placed first, so Grupos is never empty and Id 0 stands
        // for "no group" in both directions.
        Grupos = [new GrupoDto(0, "Sin grupo"), .. grupos];
        // A null GrupoId becomes 0. An id missing from the list also falls back to the first
        // entry, e.g. GrupoId 7 with no group 7 selects "Sin grupo".
        _grupo = Grupos.FirstOrDefault(g => g.Id == (equipo.Datos.GrupoId ?? 0)) ?? Grupos[0];
    }

    private async Task CargarHistorial() => await Ejecutar(async () =>
    {
        HistorialEquipo.Clear();
        // Asks for at most 50 connections of this device, keyed by its RustDeskId rather than the
        // notebook entry Id.
        foreach (var c in await _api.Conexiones(_equipo.Datos.RustDeskId, 50)) HistorialEquipo.Add(c);
        OnPropertyChanged(nameof(HistorialVacio));
    });

    [RelayCommand] private void IrA(string pestana) => Pestana = pestana;

    [RelayCommand]
    private async Task Guardar() => await Ejecutar(async () =>
    {
        // Alias and notes are always sent, even when unchanged.
        await _api.EditarEntrada(_equipo.Datos.Id, Alias.Trim(), Notas.Trim());
        // The group is sent only when it changed. Choosing "Sin grupo" (Id 0) sends null, e.g.
        // moving from group 3 to Id 0 calls CambiarGrupo with null.
        if ((_equipo.Datos.GrupoId ?? 0) != Grupo.Id)
            await _api.CambiarGrupo(_equipo.Datos.Id, Grupo.Id == 0 ? null : Grupo.Id);
        Aviso = "Cambios guardados.";
        Guardado = true;
    });

    /// <summary>Quedó marcado tras guardar; la ventana lo lee al cerrarse para refrescar la libreta.</summary>
    public bool Guardado { get; private set; }

    /// <summary>Aviso a la ventana de que el equipo se quitó: ya no hay nada que editar.</summary>
    public event Action? Quitado;

    [RelayCommand]
    private async Task QuitarDeLibreta()
    {
        // Confirmar returns true by default, so without a host callback the removal goes ahead
        // without asking.
        if (!Confirmar($"¿Quitar «{_equipo.Alias}» de tu libreta?",
            "No cambia quién tiene acceso al equipo; lo puedes volver a agregar con su ID.", "Quitar de mi libreta")) return;
        await Ejecutar(async () =>
        {
            await _api.QuitarDeLibreta(_equipo.Datos.Id);
            Guardado = true;
            // Guardado is set before Quitado fires, so a host that closes on Quitado still sees
            // that the notebook needs a refresh.
            Quitado?.Invoke();
        });
    }

    /// <summary>El secreto vigente de este equipo para la computadora actual.</summary>
    private async Task<SecretoDto?> SecretoDeEsteEquipo()
    {
        // Returns null when this computer has no registered device, without calling the API.
        var propio = _sesion.Dispositivo;
        return propio == null ? null : await _api.Secreto(_equipo.Datos.RustDeskId, propio.Value);
    }

    [ObservableProperty] private bool _tienePropia;
    [ObservableProperty] private string? _propiaVisible; // null oculta, vacío muestra «sin contraseña guardada»

    /// <summary>
    /// Filled in by the view to read both password boxes on demand; if unset, GuardarPropia sees
    /// two empty strings and stops at "Escribe la contraseña."
    /// </summary>
    public Func<(string Nueva, string Confirmar)>? LeerPropia { get; set; }

    public event Action? PropiaGuardada; // el host recarga las recordadas de las sesiones
    public string ReglasPropia => "Se guarda cifrada solo para tu cuenta. Si el equipo la cambia, guárdala de nuevo.";

    private async Task CargarPropia() => await Ejecutar(async () =>
    {
        var propio = _sesion.Dispositivo;
        // Without a device, TienePropia is false and the API is not called.
        TienePropia = propio != null && await _api.Recordada(_equipo.Datos.RustDeskId, propio.Value) != null;
        PropiaCargada = true;
        OnPropertyChanged(nameof(PropiaCargada));
    });

    [RelayCommand]
    private async Task GuardarPropia()
    {
        // The checks run in order: empty, longer than 128 characters, then mismatch, and the first
        // failure is the only message shown.
        var (nueva, repetida) = LeerPropia?.Invoke() ?? ("", "");
        if (nueva.Length == 0) { Aviso = "Escribe la contraseña."; return; }
        if (nueva.Length > 128) { Aviso = "Máximo 128 caracteres."; return; }
        if (nueva != repetida) { Aviso = "Las dos contraseñas no coinciden."; return; }
        var propio = _sesion.Dispositivo;
        if (propio == null) return;
        await Ejecutar(async () =>
        {
            var rid = _equipo.Datos.RustDeskId;
            // Only approved devices that have a published encryption key receive a copy, so a
            // pending device cannot open the password until it is saved again.
            var destinos = (await _api.MisDispositivos()).Where(
                d => d.Estado == "Aprobado" && d.PublicaCifrado != null).ToList();

            // A fresh random 32-byte key encrypts the password. Each destination device gets that
            // key wrapped with its own public key, and the payload is signed with the session's
            // keys.
            var llave = RandomNumberGenerator.GetBytes(32);
            byte[] cifrado, firmado;
            List<(Guid Id, byte[] Sobre)> sobres;
            try
            {
                cifrado = Boveda.CifrarRecordada(nueva, llave, rid);
                sobres = [.. destinos.Select(d => (d.Id, Boveda.Envolver(llave, d.PublicaCifrado!)))];
                // The signature covers the device id, the ciphertext and every (device, envelope)
                // pair, so the stored set cannot be changed without a new signature.
                firmado = _sesion.Llaves.Firmar(MensajesFirmados.Recordada(
                    rid, cifrado, sobres.Select(s => (s.Id, s.Sobre))));
            }
            finally { CryptographicOperations.ZeroMemory(llave); }
            // The key is already wiped here; only the ciphertext, envelopes and signature leave
            // the method.
            await _api.GuardarRecordada(rid, propio.Value, cifrado, sobres, firmado);
            TienePropia = true;
            PropiaVisible = null;
            PropiaGuardada?.Invoke();
            Aviso = "Contraseña guardada para tu cuenta: tus computadoras ya pueden conectarse a este equipo sin escribirla.";
        });
    }

    [RelayCommand]
    private async Task QuitarPropia()
    {
        if (!Confirmar("¿Olvidar la contraseña guardada de este equipo?",
            "Tendrás que escribirla al conectar (el equipo no cambia).", "Olvidar contraseña")) return;
        await Ejecutar(async () =>
        {
            await _api.OlvidarRecordada(_equipo.Datos.RustDeskId);
            TienePropia = false;
            PropiaVisible = null;
            Aviso = "Contraseña olvidada.";
        });
    }

    [RelayCommand]
    private async Task VerPropia()
    {
        // Pressing the command a second time hides the password without going back to the server.
        if (PropiaVisible != null) { PropiaVisible = null; return; } // alternar: ocultar
        var propio = _sesion.Dispositivo;
        if (propio == null) return;
        await Ejecutar(async () =>
        {
            var entrada = await _api.Recordada(_equipo.Datos.RustDeskId, propio.Value);
            // No saved entry on the server means the local TienePropia flag was stale, so it is
            // corrected.
            if (entrada == null) { TienePropia = false; return; }
            // The envelope is opened with this computer's private key; a failure raises
            // CryptographicException, which Ejecutar reports as "could not open".
            var llave = Boveda.Abrir(entrada.Sobre, _sesion.Llaves.Cifrado);
            try { PropiaVisible = Boveda.DescifrarRecordada(entrada.Cifrado, llave, _equipo.Datos.RustDeskId); }
            finally { CryptographicOperations.ZeroMemory(llave); }
        });
    }

    /// <summary>
    /// Arguments are title, detail and button text; returning false cancels the action.
    /// </summary>
    public Func<string, string, string, bool> Confirmar { get; set; } = (_, _, _) => true;

    private async Task CargarAccesos() => await Ejecutar(async () =>
    {
        // The list is cleared first, so a failed load leaves it empty rather than stale.
        Accesos.Clear();
        foreach (var a in await _api.Accesos(_equipo.Datos.RustDeskId)) Accesos.Add(a);
    });

    [RelayCommand]
    private async Task Compartir()
    {
        var correo = CorreoCompartir.Trim();
        // The only check is that the address contains '@'.
        if (!correo.Contains('@')) { Aviso = "Escribe el correo de la persona."; return; }
        var propio = _sesion.Dispositivo;
        if (propio == null) return;

        await Ejecutar(async () =>
        {
            var rid = _equipo.Datos.RustDeskId;
            var persona = await _api.DispositivosDePersona(correo);
            // Compared against the current Accesos, which reflects the last load of the sharing
            // tab.
            var yaTiene = Accesos.Any(a => a.UsuarioId == persona.UsuarioId);

            var sobres = new List<(Guid, byte[])>();
            var version = 0;
            // If this computer has no secret for the device, version stays 0 and no envelopes are
            // sent, so access is granted without passwordless connection.
            var sec = await _api.Secreto(rid, propio.Value);
            if (sec != null)
            {
                version = sec.Version;
                // Quien ya tiene el acceso sigue teniendo los suyos; no se tocan.
                if (!yaTiene)
                {
                    // The device key is unwrapped with this computer's private key and re-wrapped
                    // for each of the person's devices, then wiped even if wrapping fails.
                    var llave = Boveda.Abrir(sec.Sobre, _sesion.Llaves.Cifrado);
                    try { sobres.AddRange(persona.Dispositivos.Select(d => (d.Id, Boveda.Envolver(llave, d.PublicaCifrado)))); }
                    finally { CryptographicOperations.ZeroMemory(llave); }
                }
            }
            // Unix seconds, sent both as a value and inside the signed message together with the
            // permission and secret version.
            var firmado = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await _api.Compartir(rid, persona.UsuarioId, PermisoCompartir, propio.Value, firmado,
                _sesion.Llaves.Firmar(MensajesFirmados.Compartir(rid, persona.UsuarioId, PermisoCompartir, version, firmado)), sobres);
            CorreoCompartir = "";
            await CargarAccesos();
            // A person with no devices got no envelopes, so the message tells the owner to share
            // again later.
            Aviso = persona.Dispositivos.Count == 0
                ? $"Compartido con {persona.Nombre}. Aún no tiene computadoras aprobadas: cuando apruebe una, vuelve a compartir para que pueda conectarse sin contraseña."
                : $"Compartido con {persona.Nombre}.";
        });
    }

    [RelayCommand]
    private async Task Quitar(AccesoDto? acceso)
    {
        // Null entries and entries not marked Quitable are ignored without a message.
        if (acceso == null || !acceso.Quitable) return;
        if (!Confirmar($"¿Quitarle el acceso a {acceso.Nombre}?",
            "Ya no verá este equipo en su libreta. Si alguna vez conoció la contraseña de ayuda del equipo, genera una nueva en esa computadora (Conectar > «Generar otra contraseña») para que deje de servirle.",
            "Quitar acceso")) return;
        await Ejecutar(async () =>
        {
            await _api.QuitarAcceso(_equipo.Datos.RustDeskId, acceso.UsuarioId);
            await CargarAccesos();
            Aviso = $"Se quitó el acceso a {acceso.Nombre}. Si conocía la contraseña de ayuda, genera otra en ese equipo (Conectar > «Generar otra contraseña»).";
        });
    }

    /// <summary>
    /// Ocupado is true while the action runs. Only ErrorApi and CryptographicException become
    /// Aviso; any other exception reaches the caller, and Ocupado is reset in every case.
    /// </summary>
    private async Task Ejecutar(Func<Task> accion)
    {
        Ocupado = true;
        try { await accion(); }
        catch (ErrorApi e) { Aviso = e.Message; }
        catch (CryptographicException) { Aviso = "No se pudo abrir la contraseña guardada en esta computadora."; }
        finally { Ocupado = false; }
    }
}
