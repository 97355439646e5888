/*
 * Backs the account screen. It loads the account and its registered computers through ApiCuentas,
 * and it exposes commands to rename the account or a computer, change the password, close saved
 * sessions, revoke computers and sign out everywhere. Every server call runs inside Ejecutar,
 * which resets Error (and usually Aviso), holds Ocupado while the call runs and turns an ErrorApi
 * into Error. Commands that end this computer's session go through Terminar, which closes
 * SesionApp and raises SesionTerminada. The other commands reload with Cargar. The window supplies
 * the password fields and the dialogs through delegate properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;

namespace FenriRia.App.ViewModels
{
    /// <summary>
    /// Mi cuenta (RD-051): los datos de la cuenta, lo que se abre con un clic sin
    /// pedir nada, las computadoras que te siguen y el cierre de sesión.
    /// </summary>
    public partial class MiCuentaViewModel : ObservableObject
    {
        private readonly ApiCuentas _api;
        /// <summary>
        /// Dispositivo identifies this computer, which Cargar uses to sort it first and mark it.
        /// Terminar closes the local session through it.
        /// </summary>
        private readonly SesionApp _sesion;

        [ObservableProperty]
        private string _nombre;

        [ObservableProperty]
        private string _correo;

        [ObservableProperty]
        private string _rol;

        [ObservableProperty]
        private bool _totpActivo;

        [ObservableProperty]
        private string? _modoViaje;

        [ObservableProperty]
        private string? _aviso;

        [ObservableProperty]
        private string? _error;

        [ObservableProperty]
        private bool _ocupado;

        public MiCuentaViewModel(ApiCuentas api, SesionApp sesion)
        {
            _api = api;
            _sesion = sesion;
            _nombre = "";
            _correo = "";
            _rol = "";
            Computadoras = [];
            SesionesGuardadas = [];
            // Valores por defecto para que el comando se pueda probar sin la ventana.
            PedirTexto = (_, actual) => actual;
            Confirmar = (_, _, _) => true;
        }

        public ObservableCollection<ComputadoraVista> Computadoras { get; }
        public ObservableCollection<SesionGuardadaDto> SesionesGuardadas { get; }

        /// <summary>
        /// The collection does not raise this property's change on its own, so Cargar and
        /// CargarDemo notify it by hand after refilling.
        /// </summary>
        public bool SinSesionesGuardadas => SesionesGuardadas.Count == 0;

        // Los campos de las contraseñas viven en la ventana, no en el ViewModel.
        public Func<(string Actual, string Nueva, string Repite)>? LeerContrasenas { get; set; }
        public Action? LimpiarContrasenas { get; set; }
        public Func<string, string, string> PedirTexto { get; set; }
        public Func<string, string, string, bool> Confirmar { get; set; }

        /// <summary>La sesión de la cuenta terminó (cerrada a mano o revocada); el título del aviso.</summary>
        public event Action<string>? SesionTerminada;

        /// <summary>
        /// limpiarAviso is false so that a notice set by the command that triggered the reload
        /// stays on screen.
        /// </summary>
        public async Task Cargar() => await Ejecutar(async () =>
        {
            CuentaDto c = await _api.Cuenta();
            Nombre = c.Nombre;
            Correo = c.Correo;
            // Only the exact value "Admin" becomes "Administrador"; any other role, including an
            // empty one, shows as "Usuario".
            Rol = c.Rol == "Admin" ? "Administrador" : "Usuario";
            TotpActivo = c.TotpActivo;
            // When there is no end date, ModoViaje becomes null. Otherwise the date is shown in
            // local time, formatted with the current culture.
            ModoViaje = c.ModoViajeHasta is { } hasta
                ? $"Modo viaje activo hasta {hasta.ToLocalTime():dd MMM yyyy}" : null;

            SesionesGuardadas.Clear();
            foreach (SesionGuardadaDto s in c.SesionesGuardadas) SesionesGuardadas.Add(s);
            OnPropertyChanged(nameof(SinSesionesGuardadas));

            // Sorting by a bool puts true first when descending and false first when ascending.
            // For example, revoked A, this computer B and active C come out as B, C, A.
            Computadoras.Clear();
            // Primero ésta, después las activas y al final las revocadas.
            foreach (DispositivoRegistrado d in (await _api.MisDispositivos())
                .OrderByDescending(d => d.Id == _sesion.Dispositivo)
                .ThenBy(d => d.Estado == "Revocado"))
            {
                Computadoras.Add(new ComputadoraVista(d, d.Id == _sesion.Dispositivo));
            }
        }, limpiarAviso: false);

        [RelayCommand]
        private async Task GuardarNombre() => await Ejecutar(async () =>
        {
            // Only the trimmed value is sent. Nombre keeps whatever was typed, because nothing
            // reloads it afterwards.
            await _api.CambiarNombre(Nombre.Trim());
            Aviso = "Nombre actualizado.";
        }, limpiarAviso: true);

        [RelayCommand]
        private async Task CambiarContrasena()
        {
            (string Actual, string Nueva, string Repite)? campos = LeerContrasenas?.Invoke();
            // If the window has not set LeerContrasenas, campos is null and the command does
            // nothing.
            if (campos is not var (actual, nueva, repite)) return;

            // These checks set Error directly, without Ejecutar, so an earlier Aviso stays
            // visible. They run in order and stop at the first failure.
            if (actual.Length == 0 || nueva.Length == 0)
            {
                Error = "Escribe tu contraseña actual y la nueva."; return;
            }
            if (nueva != repite)
            {
                Error = "La contraseña nueva y su repetición no coinciden."; return;
            }
            // The length counts UTF-16 chars. Equality with repite has already been checked, so
            // only nueva is measured.
            if (nueva.Length < 12)
            {
                Error = "La contraseña nueva debe tener al menos 12 caracteres."; return;
            }
            if (!Confirmar("¿Cambiar tu contraseña?", "Se cerrará tu sesión en todas tus computadoras, también en esta, y tendrás que entrar con la contraseña nueva.", "Cambiar contraseña"))
                return;

            // Ejecutar swallows ErrorApi, so this flag is the only way to know the call succeeded.
            // Any other exception propagates out of the command.
            bool ok = false;
            await Ejecutar(async () =>
            {
                await _api.CambiarContrasena(actual, nueva);
                ok = true;
            }, limpiarAviso: true);

            // La contraseña ya no se necesita acá, pase lo que pase.
            LimpiarContrasenas?.Invoke();
            // The server ends every session, including this one, so the screen hands off to
            // SesionTerminada instead of reloading.
            if (ok) await Terminar("Contraseña cambiada. Entra con tu contraseña nueva.");
        }

        /// <summary>
        /// Cierra una sesión guardada: en esta computadora cae en el aviso de sesión
        /// terminada, en las demás sigue con la suya.
        /// </summary>
        [RelayCommand]
        private async Task RevocarSesionGuardada(SesionGuardadaDto? s)
        {
            if (s is null) return;
            // Both branches ask for confirmation. Only the wording changes depending on whether
            // the session belongs to this computer.
            if (!(s.EsEsta
                ? Confirmar("¿Cerrar la sesión guardada de esta computadora?", "Se cerrará tu sesión aquí y la próxima vez te pedirá contraseña y código.", "Cerrar sesión")
                : Confirmar($"¿Cerrar la sesión guardada en {s.Nombre}?", "Ahí tendrás que volver a entrar con contraseña y código.", "Cerrar sesión")))
                return;

            bool ok = false;
            await Ejecutar(async () =>
            {
                await _api.RevocarSesionGuardada(s.Id);
                ok = true;
                Aviso = $"Sesión guardada en {s.Nombre} cerrada.";
            }, limpiarAviso: true);

            // Closing this computer's saved session ends the local session. Any other session only
            // changes the list, so it is reloaded, and the Aviso survives because Cargar keeps it.
            if (ok && s.EsEsta) await Terminar("Se cerró la sesión guardada de esta computadora.");
            else if (ok) await Cargar();
        }

        /// <summary>Cambiar el nombre de una computadora (sólo propias y activas).</summary>
        [RelayCommand]
        private async Task RenombrarComputadora(ComputadoraVista? c)
        {
            // The command also returns silently when the computer is not renameable, so the view
            // does not have to disable it.
            if (c is null || !c.Renombrable) return;
            // The ?. guards against a dialog that returns null despite the signature. Surrounding
            // spaces are dropped before comparing.
            string? nuevo = PedirTexto("Nombre de la computadora", c.Nombre)?.Trim();
            // An empty answer or an unchanged name skips the API call entirely.
            if (string.IsNullOrEmpty(nuevo) || nuevo == c.Nombre) return;

            // Ejecutar clears Error, so the list is reloaded only after a success; a failure stays
            // in view.
            bool ok = false;
            await Ejecutar(async () =>
            {
                await _api.RenombrarDispositivo(c.Datos.Id, nuevo);
                ok = true;
                Aviso = $"Ahora se llama \"{nuevo}\".";
            }, limpiarAviso: true);
            // Vuelve a pedir la lista para que se vea el nombre nuevo.
            if (ok) await Cargar();
        }

        [RelayCommand]
        private async Task RevocarComputadora(ComputadoraVista? c)
        {
            // Computers that cannot be revoked are ignored without any message.
            if (c is null || !c.Revocable) return;
            if (!Confirmar($"¿Revocar la computadora {c.Nombre}?",
                "Ya no podrá abrir tus contraseñas guardadas ni conectarse sin contraseña. Las contraseñas de los equipos que pudo ver quedarán marcadas para cambiarse.",
                "Revocar")) return;

            bool ok = false;
            await Ejecutar(async () =>
            {
                await _api.RevocarDispositivo(c.Datos.Id);
                ok = true;
                Aviso = $"Computadora {c.Nombre} revocada.";
            }, limpiarAviso: true);
            // The reload moves the revoked computer to the end of the list, following Cargar's
            // ordering.
            if (ok) await Cargar();
        }

        [RelayCommand]
        private async Task CerrarEnTodasPartes()
        {
            // This needs only the confirmation, without any password, and it always ends with
            // Terminar on success.
            if (!Confirmar("¿Cerrar tu sesión en todas partes?",
                "Se cerrará tu sesión en todas tus computadoras, incluida esta, y se borrarán las sesiones guardadas. Úsalo si perdiste una computadora o crees que alguien entró a tu cuenta.",
                "Cerrar en todas partes")) return;

            bool ok = false;
            await Ejecutar(async () =>
            {
                await _api.CerrarEnTodasPartes();
                ok = true;
            }, limpiarAviso: true);

            if (ok) await Terminar("Se cerró tu sesión en todas partes.");
        }

        /// <summary>Cierres y revocaciones: también en esta computadora.</summary>
        private async Task Terminar(string mensaje)
        {
            // The session is closed before the event is raised, so handlers already see it closed.
            await _sesion.Cerrar(true);
            SesionTerminada?.Invoke(mensaje);
        }

        /// <summary>
        /// Only ErrorApi becomes Error. Other exceptions propagate, but finally still clears
        /// Ocupado first.
        /// </summary>
        private async Task Ejecutar(Func<Task> accion, bool limpiarAviso = true)
        {
            Error = null;
            if (limpiarAviso) Aviso = null;
            Ocupado = true;
            try { await accion(); }
            catch (ErrorApi e) { Error = e.Message; }
            finally { Ocupado = false; }
        }

        /// <summary>Modo sin API, para la vista de diseño.</summary>
        public void CargarDemo(CuentaDto c, IEnumerable<ComputadoraVista> computadoras)
        {
            // This does not clear the collections, so calling it twice duplicates the items. Rol
            // is shown as given, without the Admin mapping Cargar applies.
            Nombre = c.Nombre;
            Correo = c.Correo;
            Rol = c.Rol;
            TotpActivo = c.TotpActivo;
            ModoViaje = c.ModoViajeHasta is { } hasta
                ? $"Modo viaje activo hasta {hasta.ToLocalTime():dd MMM yyyy}" : null;
            foreach (SesionGuardadaDto s in c.SesionesGuardadas) SesionesGuardadas.Add(s);
            foreach (ComputadoraVista d in computadoras) Computadoras.Add(d);
            OnPropertyChanged(nameof(SinSesionesGuardadas));
        }
    }
}
