using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;
using FenriRia.App.Views;
using FenriRia.Cripto;
using System.Security.Cryptography;

namespace FenriRia.App.ViewModels;

public partial class LibretaViewModel : ObservableObject
{
    /// <summary>
    /// Entries with a null group are grouped under this name. A real group with the same name would
    /// share its row.
    /// </summary>
    public const string SinGrupo = "Sin grupo";

    private readonly ApiCuentas api;
    private readonly SesionApp sesion;
    private readonly RustDesk rustDesk;
    private readonly Bandeja bandeja;
    private readonly Preferencias preferencias;
    private readonly Configuracion config;

    public LibretaViewModel(ApiCuentas api, SesionApp sesion, RustDesk rustDesk, Bandeja bandeja,
                            Preferencias preferencias, VigilanteEquipos vigilante, Configuracion config)
    {
        this.config = config;
        this.api = api;
        this.sesion = sesion;
        this.rustDesk = rustDesk;
        this.bandeja = bandeja;
        this.preferencias = preferencias;
        vigilante.Actualizada += RefrescarEstado;
    }

    /// <summary>El vigilante avisa que otras computadoras cambiaron. Solo
    /// actualizamos puntitos, alias y datos de la conexión, SIN reacomodar la libreta: así no
    /// saltan grupos ni se pierde el orden.</summary>
    private void RefrescarEstado(IReadOnlyList<EntradaLibretaDto> nuevos)
    {
        // Un equipo no puede salir dos veces aunque la lista lo repita.
        var porId = nuevos.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
        // Only computers already in the list are replaced, matched by Id. Ids that appear only in
        // the new list are not added here, and computers missing from it keep their old data until
        // the next Cargar.
        _todos = _todos.Select(d => porId.GetValueOrDefault(d.Id) ?? d).ToList();
        foreach (var e in Grupos.SelectMany(g => g.Equipos))
        {
            if (porId.TryGetValue(e.Datos.Id, out var nuevo)) e.Actualizar(nuevo);
        }
        // Bindings to the selected computer reread the fresh data without changing the selection.
        OnPropertyChanged(nameof(Seleccionado));
    }

    public ObservableCollection<GrupoVista> Grupos { get; } = [];
    public ObservableCollection<GrupoDto> MisGrupos { get; } = [];
    public ObservableCollection<DispositivoRegistrado> Pendientes { get; } = [];

    [ObservableProperty] private string _busqueda = "";
    [ObservableProperty] private EquipoVista? _seleccionado;
    [ObservableProperty] private string? _aviso;
    [ObservableProperty] private bool _cargando;

    /// <summary>El panel de propiedades solo se ve cuando se pide para un equipo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelVisible))]
    private bool _verPropiedades;

    public bool HayPendientes => Pendientes.Count > 0;
    public bool HaySeleccion => Seleccionado is not null;
    public bool PanelVisible => VerPropiedades && HaySeleccion;

    [RelayCommand]
    private void Propiedades(EquipoVista? equipo)
    {
        // Si viene un equipo (toque en una fila) se selecciona; sin equipo usa el seleccionado.
        if (equipo is not null) Seleccionado = equipo;
        // The panel opens only when there is a computer to show.
        VerPropiedades = Seleccionado is not null;
    }

    [RelayCommand]
    private void CerrarPropiedades() => VerPropiedades = false;

    public bool ComputadoraPendiente => sesion.EstadoDispositivo == "Pendiente";
    public string HuellaComputadora => sesion.Huella;

    /// <summary>
    /// While loading this is false, so the empty state does not flash before data arrives.
    /// </summary>
    public bool SinEquipos => _todos.Count == 0 && MisGrupos.Count == 0 && !Cargando;

    /// <summary>Pliega o despliega un grupo y recuerda lo plegado.</summary>
    [RelayCommand]
    private void AlternarGrupo(GrupoVista? g)
    {
        if (g is null) return;
        g.Plegado = !g.Plegado;
        // Durante una búsqueda no se guarda lo plegado.
        if (Busqueda.Trim().Length > 0) return;
        // Remove first so the name is never stored twice.
        preferencias.GruposPlegados.RemoveAll(n => n == g.Nombre);
        if (g.Plegado) preferencias.GruposPlegados.Add(g.Nombre);
        preferencias.Guardar();
    }

    // Puente para el ComboBox de grupos (el menú contextual usa CambiarGrupoCommand directo)
    public GrupoDto? GrupoSeleccionado
    {
        get => MisGrupos.FirstOrDefault(g => g.Id == Seleccionado?.Datos.GrupoId);
        set
        {
            // Only a real change of group triggers the move. Reassigning the current group, as the
            // ComboBox does after each reload, does nothing, so no reload loop starts.
            if (value is not null && Seleccionado is not null && value.Id != Seleccionado.Datos.GrupoId)
                _ = CambiarGrupoCommand.ExecuteAsync(value);
        }
    }

    partial void OnBusquedaChanged(string value) => Agrupar();

    partial void OnSeleccionadoChanged(EquipoVista? oldValue, EquipoVista? newValue)
    {
        // The views carry their own selected flag for row styling, kept in sync here.
        if (oldValue is not null) oldValue.EsSeleccionado = false;
        if (newValue is not null) newValue.EsSeleccionado = true;
        OnPropertyChanged(nameof(HaySeleccion));
        OnPropertyChanged(nameof(PanelVisible));
        OnPropertyChanged(nameof(GrupoSeleccionado));
    }

    [RelayCommand]
    private void Seleccionar(EquipoVista equipo) => Seleccionado = equipo;

    [RelayCommand]
    private void CopiarId()
    {
        if (Seleccionado is null) return;
        Aviso = Portapapeles.Copiar(Seleccionado.Datos.RustDeskId)
            ? "ID copiado."
            : "El portapapeles está ocupado por otro programa: intenta de nuevo.";
    }

    public async Task Cargar()
    {
        Cargando = true;
        try
        {
            // The device state must be fresh before it decides whether pending computers are
            // listed.
            await sesion.RefrescarEstadoDispositivo();
            _todos = await api.Libreta();

            MisGrupos.Clear();
            foreach (var g in await api.Grupos()) MisGrupos.Add(g);

            Agrupar();

            Pendientes.Clear();
            if (sesion.EstadoDispositivo == "Aprobado")
            {
                foreach (var d in await api.MisDispositivos())
                {
                    // This computer is never offered for approval to itself.
                    if (d.Estado == "Pendiente" && d.Id != sesion.Dispositivo) Pendientes.Add(d);
                }
            }
            OnPropertyChanged(nameof(HayPendientes));
            OnPropertyChanged(nameof(ComputadoraPendiente));
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
        finally
        {
            Cargando = false;
            // SinEquipos depends on Cargando, so it is notified after Cargando goes false, even
            // when loading failed.
            OnPropertyChanged(nameof(SinEquipos));
        }
    }

    /// <summary>Simulación de diapositivas: monta una libreta falsa, sin tocar la API.</summary>
    internal void CargarDemo(List<EntradaLibretaDto> entradas, List<GrupoDto> grupos)
    {
        // Pendientes and Cargando are left untouched by the demo.
        _todos = entradas;
        MisGrupos.Clear();
        foreach (var g in grupos) MisGrupos.Add(g);
        Agrupar();
    }

    private List<EntradaLibretaDto> _todos = [];

    private void Agrupar()
    {
        // Spaces are removed and the text is lowercased, so "Mi PC" matches "mipc" and "12 34"
        // matches an id containing "1234". The id itself is compared as stored, without removing
        // spaces or changing case.
        var q = Busqueda.Trim().ToLowerInvariant().Replace(" ", "");
        var filtrados = _todos.Where(e =>
            q.Length == 0 ||
            e.Alias.ToLowerInvariant().Replace(" ", "").Contains(q) ||
            e.RustDeskId.Contains(q));

        // La selección se recuerda por Id: cada recarga crea vistas nuevas y no
        // debe cambiarle la computadora que estaba mirando la persona.
        var seleccionadoId = Seleccionado?.Datos.Id;

        Grupos.Clear();
        var porGrupo = filtrados
            .GroupBy(e => e.Grupo ?? SinGrupo)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Alias).Select(e => new EquipoVista(e)).ToList());

        // Group names come from MisGrupos plus any group that has entries. Without a search,
        // SinGrupo shows only if some computer has no group. During a search, only groups with
        // matches are listed. SinGrupo sorts last because false sorts before true, so "b", "A" and
        // SinGrupo become "A", "b", SinGrupo.
        foreach (var nombre in MisGrupos.Select(g => g.Nombre).Concat(porGrupo.Keys)
                     .Distinct().Where(n => q.Length == 0 ? n != SinGrupo || porGrupo.ContainsKey(n) : porGrupo.ContainsKey(n))
                     .OrderBy(n => n == SinGrupo, Comparer<bool>.Create((a, b) => a.CompareTo(b)))
                     .ThenBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            // During a search every group opens, so matches are never hidden inside a folded
            // group.
            Grupos.Add(new GrupoVista(nombre, porGrupo.GetValueOrDefault(nombre) ?? [],
                plegado: q.Length == 0 && preferencias.GruposPlegados.Contains(nombre)));
        }

        // If the previous computer no longer passes the filter, the first visible one is selected.
        // With no visible computers the selection becomes null.
        Seleccionado = Grupos.SelectMany(g => g.Equipos).FirstOrDefault(e => e.Datos.Id == seleccionadoId)
                       ?? Grupos.SelectMany(g => g.Equipos).FirstOrDefault();

        OnPropertyChanged(nameof(SinEquipos));
    }

    /// <summary>
    /// Conexión con un click a la computadora indicada o, si no viene ninguna, a la seleccionada.
    /// </summary>
    [RelayCommand]
    private Task Conectar(EquipoVista? equipo)
    {
        equipo ??= Seleccionado;
        // Con el Motor Bravator en línea el visor propio es la forma normal de entrar.
        if (equipo is not null && equipo.MotorEnLinea) return AbrirMotor(equipo, false);
        if (equipo is not null && !rustDesk.Instalado)
        {
            Aviso = equipo.EnLinea
                ? equipo.Alias + " todavía no tiene el Motor Bravator encendido. Espera un momento (se activa solo al actualizarse) y vuelve a intentar."
                : equipo.Alias + " está apagado o sin conexión.";
            return Task.CompletedTask;
        }
        return Abrir(equipo, archivos: false);
    }

    /// <summary>Conexión remota con el programa completo de RustDesk en su ventana aparte.</summary>
    [RelayCommand]
    private Task ConectarRemoto(EquipoVista? equipo) => Abrir(equipo, archivos: false);

    /// <summary>
    /// Lee la contraseña guardada del equipo: primero el secreto, después la recordada.
    /// Ambas se abren con la llave de cifrado propia de esta computadora.
    /// </summary>
    private async Task<string?> ContrasenaGuardada(EquipoVista equipo)
    {
        if (sesion.Dispositivo is { } propio)
        {
            var sobre = await api.Secreto(equipo.Datos.RustDeskId, propio);
            if (sobre is not null)
            {
                // The unwrapped key is wiped in finally, even if decryption throws.
                var llaveCifrado = Boveda.Abrir(sobre.Sobre, sesion.Llaves.Cifrado);
                try
                {
                    return Boveda.DescifrarSecreto(sobre.Cifrado, llaveCifrado, equipo.Datos.RustDeskId, sobre.Version);
                }
                finally { CryptographicOperations.ZeroMemory(llaveCifrado); }
            }
        }

        // Reached when no secret exists. A remembered password is the fallback, and without a
        // device of our own there is nothing to open.
        if (sesion.Dispositivo is not { } dispositivo) return null;
        var r = await api.Recordada(equipo.Datos.RustDeskId, dispositivo);
        if (r is null) return null;

        var llave = Boveda.Abrir(r.Sobre, sesion.Llaves.Cifrado);
        try
        {
            return Boveda.DescifrarRecordada(r.Cifrado, llave, equipo.Datos.RustDeskId);
        }
        finally { CryptographicOperations.ZeroMemory(llave); }
    }

    /// <summary>
    /// Conectar con el Motor Bravator: visor propio con una clave derivada de la contraseña.
    /// </summary>
    [RelayCommand]
    private Task ConectarMotor(EquipoVista? equipo) => AbrirMotor(equipo, ventanaNueva: false);

    /// <summary>Igual que arriba, pero la sesión cae en su propia ventana.</summary>
    [RelayCommand]
    private Task ConectarMotorVentana(EquipoVista? equipo) => AbrirMotor(equipo, ventanaNueva: true);

    /// <summary>True when the viewer opened and connected.</summary>
    private async Task<bool> AbrirMotor(EquipoVista? equipo, bool ventanaNueva)
    {
        equipo ??= Seleccionado;
        if (equipo is null) return false;
        if (!equipo.MotorEnLinea) { Aviso = equipo.Alias + " no tiene el Motor Bravator encendido."; return false; }

        try
        {
            // A stored password skips the prompt entirely.
            var contrasena = await ContrasenaGuardada(equipo);
            bool escribio = false;
            if (contrasena is null)
            {
                var d = new DialogoTexto(
                    "Contraseña de " + equipo.Alias,
                    "Contraseña",
                    null,
                    true)
                    { Owner = System.Windows.Application.Current.MainWindow }
                    .ConAyuda("Es la contraseña de ayuda que aparece en esa computadora, en «Permite que te ayuden», o una de sus contraseñas adicionales. Viaja cifrada de punta a punta. Si funciona, se guarda en tu bóveda y no te la volveremos a pedir.")
                    .ConBoton("Conectar");
                // Cancelling or leaving the field empty clears the message and does not connect.
                if (d.ShowDialog() != true || d.Valor1.Length == 0) { Aviso = null; return false; }
                contrasena = d.Valor1;
                escribio = true;
            }

            Aviso = "Conectando a " + equipo.Alias + " con el Motor Bravator…";
            var rid = equipo.Datos.RustDeskId;

            // La API entrega los datos de la sesión; el visor los vuelve a pedir cuando los necesita.
            var sesionMotor = await api.SesionMotor(rid);

            // La derivación corre fuera del hilo de la ventana para no trabarla.
            byte[] claveDerivada = await Task.Run(() => AutorizacionMotor.Clave(contrasena, rid));

            // La URL del visor debe apuntar al mismo servidor que usó la API.
            var uri = new Uri(config.Servidor);
            var visor = new VisorMotor(equipo.Alias, sesionMotor, uri.Authority, claveDerivada,
                                       () => api.SesionMotor(rid));

            if (escribio)
            {
                // La contraseña escrita se guarda solo cuando la conexión se logra: una
                // contraseña mal tecleada nunca llega a la bóveda.
                string pass = contrasena;
                bool guardada = false;
                // EstadoCambiado can fire many times; the flag makes the first connected state the
                // only one that saves. Errors while saving are ignored, so a failed save never
                // affects the open session.
                visor.EstadoCambiado += async () =>
                {
                    if (guardada || !visor.Conectado) return;
                    guardada = true;
                    try { await RecordarContrasena(rid, pass); } catch { }
                };
            }

            // Primero se espera a que el Motor de esa computadora conteste; la barra
            // muestra cada paso mientras tanto.
            Aviso = "Verificando la contraseña de " + equipo.Alias + "…";
            // The alias is captured once for the progress callback.
            var alias = equipo.Alias;
            var error = await VentanaMotor.AbrirValidando(visor, ventanaNueva,
                paso => Aviso = alias + ": " + paso);
            Aviso = error is null ? null
                  : "No se pudo conectar con " + alias + ": " + error;
            return error is null;
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
        catch (CryptographicException) { Aviso = "No se pudo abrir la contraseña guardada en esta computadora."; }
        return false;
    }

    /// <summary>
    /// Guarda la contraseña como recordada: cifrada con una llave nueva, con un sobre de esa
    /// llave para cada computadora aprobada, y firmada por esta computadora.
    /// </summary>
    private async Task RecordarContrasena(string rid, string contrasena)
    {
        if (sesion.Dispositivo is not { } propio) return;
        var dispositivos = (await api.MisDispositivos())
            .Where(d => d.Estado == "Aprobado" && d.PublicaCifrado is not null).ToList();
        // With no approved computer holding a public key, nobody could open it, so nothing is
        // saved.
        if (dispositivos.Count == 0) return;

        // A fresh 32-byte key for each save. It is wiped in finally once it has been wrapped for
        // every device, even if encryption throws.
        var llaveContraseña = RandomNumberGenerator.GetBytes(32);
        byte[] cifrado;
        List<(Guid, byte[])> sobresCifrado;
        try
        {
            cifrado = Boveda.CifrarRecordada(contrasena, llaveContraseña, rid);
            // One envelope per approved computer that has a public key, so any of them can open
            // the remembered password.
            sobresCifrado = dispositivos.Select(d => (d.Id, Boveda.Envolver(llaveContraseña, d.PublicaCifrado!))).ToList();
        }
        finally { CryptographicOperations.ZeroMemory(llaveContraseña); }

        // The signature covers the id, the ciphertext and every envelope, so changing any of them
        // invalidates it.
        await api.GuardarRecordada(rid, propio, cifrado, sobresCifrado,
            sesion.Llaves.Firmar(MensajesFirmados.Recordada(rid, cifrado, sobresCifrado)));
    }

    /// <summary>El botón de archivos: si el equipo tiene el Motor Bravator se abre su visor;
    /// si no, la transferencia de archivos de RustDesk.</summary>
    [RelayCommand]
    private async Task TransferirArchivos(EquipoVista? equipo)
    {
        equipo ??= Seleccionado;
        // The hint follows only a viewer that opened, so a failure or a cancel keeps its own message.
        if (equipo is not null && equipo.MotorEnLinea) { if (await AbrirMotor(equipo, false)) Aviso = "Para enviar o traer archivos usa el botón de carpeta del visor, o suelta los archivos sobre la imagen."; }
        else await Abrir(equipo, archivos: true);
    }

    private async Task Abrir(EquipoVista? equipo, bool archivos)
    {
        equipo ??= Seleccionado;
        if (equipo is null) return;
        if (!rustDesk.Instalado)
        {
            Aviso = "Falta el servicio de FenriRia en esta computadora: reinstala la app.";
            return;
        }
        if (!equipo.EnLinea) { Aviso = equipo.Alias + " está desconectado."; return; }

        string? contrasena;
        try { contrasena = await ContrasenaGuardada(equipo); }
        catch (ErrorApi ex) { Aviso = ex.Message; return; }
        catch (CryptographicException) { Aviso = "No se pudo abrir la contraseña guardada en esta computadora."; return; }
        rustDesk.Conectar(equipo.Datos.RustDeskId, contrasena, abrirArchivos: archivos);
        Aviso = contrasena is null
            ? "Conectando a " + equipo.Alias + "… te pedirá la contraseña. Para no escribirla cada vez: Propiedades → Contraseña → «Contraseña guardada para ti»."
            : (archivos ? "Abriendo la transferencia de archivos con " + equipo.Alias + "…" : "Conectando a " + equipo.Alias + "…");

        // Only remote control hides the window; a file transfer leaves it visible.
        if (!archivos && preferencias.OcultarAlConectar)
            bandeja.OcultarPorConexion("Conectado a " + equipo.Alias + ". FenriRia sigue aquí, junto al reloj.");
    }

    [RelayCommand]
    private async Task Aprobar(DispositivoRegistrado? nueva)
    {
        if (nueva?.PublicaCifrado is null || sesion.Dispositivo is null) return;
        var propio = sesion.Dispositivo.Value;
        try
        {
            // La aprobación entrega, para cada secreto que pide el servidor, un sobre nuevo
            // cifrado para la computadora aprobada.
            var sobres = new List<(string RustDeskId, int Version, byte[] SobreVigentePara)>();
            foreach (var req in await api.SobresRequeridos(nueva.Id, propio))
            {
                var sec = await api.Secreto(req.RustDeskId, propio);
                // A secret whose version changed after the server asked for it gets no envelope,
                // because the one we hold would be stale.
                if (sec is null || sec.Version != req.Version) continue;

                byte[]? llaveCifrado = null;
                try
                {
                    llaveCifrado = Boveda.Abrir(sec.Sobre, sesion.Llaves.Cifrado);
                    sobres.Add((req.RustDeskId, sec.Version, Boveda.Envolver(llaveCifrado, nueva.PublicaCifrado!)));
                }
                finally { if (llaveCifrado is not null) CryptographicOperations.ZeroMemory(llaveCifrado); }
            }

            // The same Unix-seconds value is both signed and sent, so the server can check the
            // signature against it.
            var vigenteDesde = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var miFirma = sesion.Llaves.Firmar(MensajesFirmados.Aprobar(nueva.Id, nueva.Huella, vigenteDesde));

            await api.Aprobar(nueva.Id, propio, vigenteDesde, miFirma, sobres);
            Aviso = "Computadora «" + nueva.Nombre + "» aprobada.";
            // Reloading removes the approved computer from Pendientes.
            await Cargar();
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
        catch (CryptographicException) { Aviso = "No se pudo abrir una contraseña guardada en esta computadora."; }
    }

    [RelayCommand]
    private async Task NuevoGrupo(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return;
        try
        {
            await api.CrearGrupo(nombre.Trim());
            await Cargar();
            Aviso = "Grupo «" + nombre.Trim() + "» creado.";
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
    }

    [RelayCommand]
    private async Task AgregarEquipo((string RustDeskId, string Alias)? datos)
    {
        if (datos is not { } d || string.IsNullOrWhiteSpace(d.Item1)) return;
        try
        {
            // Spaces are removed from the stored id. An empty alias falls back to the id as typed,
            // so "123 456" is stored as "123456" with alias "123 456".
            await api.AgregarALibreta(d.Item1.Replace(" ", ""), string.IsNullOrWhiteSpace(d.Item2) ? d.Item1 : d.Item2, null);
            await Cargar();
            Aviso = "Equipo agregado.";
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
    }

    [RelayCommand]
    private async Task CambiarGrupo(GrupoDto? grupo)
    {
        if (Seleccionado is null) return;
        try
        {
            // A null group sends a null Id, taking the computer out of its group.
            await api.CambiarGrupo(Seleccionado.Datos.Id, grupo?.Id);
            await Cargar();
        }
        catch (ErrorApi ex) { Aviso = ex.Message; }
    }
}
