/*
 * Runs a one-shot screenshot pass for development. Ejecutar may resize the main window and waits
 * for it to settle. It then branches on the screen name: it loads demo data into view models,
 * opens dialogs, or opens viewer windows on a made-up engine session, and some branches also
 * inject scripts and send synthetic mouse input. Each branch leaves pagina pointing at the window
 * to keep, and Guardar renders it to PNG before the app closes. The viewer branches also grab real
 * screen pixels through CapturarPantalla or CapturarArea. Fixed delays stand in for load and
 * render completion, so the order of show, wait and capture matters.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenriRia.App.Servicios;
using FenriRia.App.ViewModels;
using FenriRia.App.Views;
using FenriRia.Cripto;
using Microsoft.Extensions.DependencyInjection;

namespace FenriRia.App;

/// <summary>Modo de captura para desarrollo: abre la pantalla que se pide con datos de muestra, la guarda como PNG
/// y cierra la aplicación. No va contra el motor: las pantallas del visor se abren con una sesión de mentira.</summary>
internal static class CapturaDesarrollo
{

    /// <summary>Abre la pantalla indicada, espera a que se dibuje y guarda su contenido (sin el marco de la
    /// ventana) como PNG en <paramref name="ruta"/>. Al terminar cierra la aplicación.</summary>
    public static async Task Ejecutar(Window principal, string ruta, string pantalla)
    {
        // The height override applies only when the variable parses as a double; a missing or
        // non-numeric value makes TryParse return false and leaves the window at its own height.
        if (double.TryParse(Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA_ALTO"), out var alto))
        {
            principal.Height = alto;
        }

        // Gives the main window time to load and draw before anything is opened over it or its
        // page is switched; every branch relies on this first pause.
        await Task.Delay(2500);

        // Defaults to the main window. Shell pages (historial, micuenta, configuracion, libreta)
        // and any unrecognised name are therefore captured from the main window with whatever page
        // it shows.
        Window pagina = principal;
        if (pantalla == "login")
        {
            // The view model is resolved from the application's service container rather than
            // built by hand, and Owner ties the dialog to the main window.
            var ventana = new LoginWindow(App.Servicios.GetRequiredService<LoginViewModel>()) { Owner = principal };
            ventana.Show();
            pagina = ventana;
            await Task.Delay(1200);
        }
        else if (pantalla == "dialogo-contrasena")
        {
            // The chained ConAyuda and ConBoton calls still yield a Window, which is why the
            // result can be shown and stored in pagina.
            var ventana = new DialogoTexto("Contraseña de Lucía", "Contraseña", null, contrasena: true) { Owner = principal }.ConAyuda("Es la contraseña de ayuda que aparece en esa computadora, en «Permite que te ayuden», o una de sus contraseñas adicionales. Viaja cifrada de punta a punta.").ConBoton("Conectar");
            ventana.Show();
            pagina = ventana;
            await Task.Delay(1000);
        }
        else if (pantalla is "confirmar" or "confirmar-peligro")
        {
            // One expression builds both variants: the plain one passes a code and a warning text,
            // while the other sets peligro instead.
            var ventana = pantalla == "confirmar"
                ? DialogoConfirmar.Crear(principal, "¿Aprobar la computadora «LAPTOP-OFICINA»?", "Compara este código con el que aparece en esa computadora. Deben ser exactamente iguales.",
                    "Sí, son iguales: aprobar", false, "4821 0937 5512", "Si no coincide, no la apruebes: alguien podría estar intentando agregar una computadora ajena a tu cuenta.")
                : DialogoConfirmar.Crear(principal, "¿Reiniciar Oficina?",
                    "Se cerrarán los programas abiertos; lo que no esté guardado se pierde. Esta pestaña se vuelve a conectar sola cuando el equipo encienda.", "Reiniciar", peligro: true);
            ventana.Show();
            pagina = ventana;
            await Task.Delay(1000);
        }
        else if (pantalla == "historial")
        {
            // Demo rows go straight into the shell's history view model, and times are relative to
            // now. The third row has null location fields and a null final timestamp, so those
            // cases show up in the capture.
            var shell = App.Servicios.GetRequiredService<ShellViewModel>();
            var ahora = DateTimeOffset.Now;
            shell.Historial.CargarDemo(new List<ConexionDto>
            {
                new(1, "165095546", "developer-web", "165328826", "DESKTOP-DEMO01", "203.0.113.10", "MX", "Jalisco", "Palomar", false, ahora.AddMinutes(-40), ahora.AddMinutes(-22)),
                new(2, "165095546", "developer-web", "100200300", "laptop-viaje", "198.51.100.20", "MX", "Nuevo León", "Monterrey", true, ahora.AddDays(-1), ahora.AddDays(-1).AddMinutes(25)),
                new(3, "165328826", "Equipo 2 – Prueba", "165095546", "developer-web", "203.0.113.30", null, null, null, false, ahora.AddDays(-2), null),
            });
            // Setting Pantalla switches the page shown in the main window, which stays in pagina
            // and is the window saved at the end.
            shell.Pantalla = "historial";
            await Task.Delay(1200);
        }
        else if (pantalla == "micuenta")
        {
            var shell = App.Servicios.GetRequiredService<ShellViewModel>();
            var ahora = DateTimeOffset.Now;
            var cliente = Guid.NewGuid();
            // The account carries two saved sessions, and the computer list has two Aprobado
            // entries and one Revocado, so both states appear in the capture.
            shell.MiCuenta.CargarDemo(
                new CuentaDto(1, "usuario@demo.example", "Laura Pineda", "Administrador", true, ahora.AddDays(-1), null,
                    new List<SesionGuardadaDto>
                    {
                        new(Guid.NewGuid(), "DEVELOPER-WEB", ahora.AddDays(-1), ahora.AddMinutes(-3), ahora.AddDays(29), true),
                        new(Guid.NewGuid(), "DESKTOP-DEMO01", ahora.AddHours(-20), ahora.AddHours(-5), ahora.AddDays(29), false),
                    }),
                new List<ComputadoraVista>
                {
                    new(new DispositivoRegistrado(cliente, "4821 0937 5512", "Aprobado", "DEVELOPER-WEB", null, ahora.AddDays(-1)), true),
                    new(new DispositivoRegistrado(Guid.NewGuid(), "1170 6623 9048", "Aprobado", "DESKTOP-DEMO01", null, ahora.AddHours(-20)), false),
                    new(new DispositivoRegistrado(Guid.NewGuid(), "5503 2281 7746", "Revocado", "LAPTOP-VIEJA", null, ahora.AddDays(-1)), false),
                });
            shell.Pantalla = "micuenta";
            await Task.Delay(1200);
        }
        else if (pantalla == "configuracion")
        {
            // Only the page changes; no demo data is loaded for this screen.
            App.Servicios.GetRequiredService<ShellViewModel>().Pantalla = "configuracion";
            await Task.Delay(1200);
        }
        else if (pantalla == "propiedades")
        {
            App.Servicios.GetRequiredService<ShellViewModel>();
            // The computer and group list are literal values, but ApiCuentas and SesionApp are the
            // real services taken from the container.
            var ventana = new PropiedadesWindow(new PropiedadesViewModel(
                new EquipoVista(new EntradaLibretaDto(1, "165095546", "developer-web", 1, "Casa", null, true, DateTimeOffset.Now, "developer-web", "Windows 11 Pro", 2, 0, false)),
                new[] { new GrupoDto(1, "Casa"), new GrupoDto(2, "Tienda A") },
                App.Servicios.GetRequiredService<ApiCuentas>(),
                App.Servicios.GetRequiredService<SesionApp>())
            {
                // La pestaña se elige desde fuera («BRAVATOR_CAPTURA_PESTANA»); sin la variable se queda «general».
                Pestana = Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA_PESTANA") ?? "general",
            }) { Owner = principal };
            ventana.Show();
            pagina = ventana;
            await Task.Delay(1200);
        }
        else if (pantalla == "libreta")
        {
            var shell = App.Servicios.GetRequiredService<ShellViewModel>();
            var ahora = DateTimeOffset.Now;
            shell.Libreta.CargarDemo(new List<EntradaLibretaDto>
            {
                new(1, "165095546", "developer-web", 1, "Casa", null, true, ahora, "developer-web", "Windows 11 Pro", 2, 0, false),
                new(2, "165328826", "Equipo 2 – Prueba", 1, "Casa", null, true, ahora, "desktop-demo01", "Windows 11 Pro", 2, 1, false),
                new(3, "100200300", "Caja 1", 2, "Tienda A", null, false, ahora.AddHours(-2), "caja-01", "Windows 10", 1, 0, false),
            }, new List<GrupoDto> { new(1, "Casa"), new(2, "Tienda A"), new(3, "Oficina") });
            // Runs after CargarDemo because that call fills Grupos; folding only Tienda A puts
            // collapsed and expanded groups in the same capture.
            foreach (var g in shell.Libreta.Grupos.Where(g => g.Nombre == "Tienda A"))
            {
                g.Plegado = true;
            }
            shell.Pantalla = "libreta";
            // Only the exact value "1" runs the properties command, with a null parameter; any
            // other value or no variable leaves it untouched.
            if (Environment.GetEnvironmentVariable("BRAVATOR_CAPTURA_PANEL") == "1")
            {
                shell.Libreta.PropiedadesCommand.Execute(null);
            }
            await Task.Delay(1500);
        }
        else if (pantalla == "visor")
        {
            // The fake session uses an empty JSON array as its element and a host under the
            // reserved .invalid domain. Both viewer windows share this one session object.
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            VentanaMotor.Abrir(new VisorMotor("Robles", sesion, "localhost.invalid", new byte[32]), estrenando: false);
            VentanaMotor.Abrir(new VisorMotor("Oficina", sesion, "localhost.invalid", new byte[32]), estrenando: false);
            await Task.Delay(2500);
            // With two viewer windows open, the first VentanaMotor in the application's window
            // list is the one captured.
            pagina = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
        }
        else if (pantalla == "visor-vivo")
        {
            // El dibujo WPF no incluye el video; para verlo hay que mirar la pantalla. Un lienzo animado hace el
            // papel del equipo remoto y el script lo reproduce en el <video>.
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            // The VisorMotor object is kept in a variable so scripts can be injected into its page
            // after it loads.
            var visor = new VisorMotor("Prueba", sesion, "localhost.invalid", new byte[32]);
            VentanaMotor.Abrir(visor, estrenando: false);
            var vivo = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
            // Waits for the viewer page to load before injecting the script.
            await Task.Delay(4000);
            // The script repaints a 1280x720 canvas about every 33 ms with a shifting hue and a
            // rising counter. It streams the canvas at 30 fps into the element with id video and
            // hides the element with id centro. Its return value is kept for the report.
            var dibujo = await visor.ScriptDesarrollo(
                "(() => { const c = document.createElement('canvas'); c.width = 1280; c.height = 720; const g = c.getContext('2d'); let n = 0;\n" +
                "  setInterval(() => { g.fillStyle = `hsl(${(n * 23) % 360},70%,40%)`; g.fillRect(0, 0, 1280, 720); g.fillStyle = '#fff';\n" +
                "    g.font = 'bold 200px sans-serif'; g.fillText(String(n++), 200, 420); }, 33);\n" +
                "  const v = document.getElementById('video'); v.srcObject = c.captureStream(30); v.play();\n" +
                "  document.getElementById('centro').hidden = true; return 'ok'; })()");
            await Task.Delay(2500);
            // Dos tomas de la pantalla separadas por un segundo: si el video corre, no pueden ser iguales.
            var antes = CapturarPantalla(vivo, ruta.Replace(".png", "-a.png"));
            await Task.Delay(1000);
            var despues = CapturarPantalla(vivo, ruta.Replace(".png", "-b.png"));
            // The report sits next to the PNG with a .txt extension. For example, script=ok
            // iguales=False means the script ran and the frame changed between the two shots.
            System.IO.File.WriteAllText(ruta.Replace(".png", ".txt"), $"script={dibujo} iguales={antes == despues}");
            pagina = vivo;
        }
        else if (pantalla == "visor-pp")
        {
            // El transporte del portapapeles solo se ve con uno real: un script inyectado manda 300 MB por la vía
            // de avisos, y lo que se revisa al final es lo que quedó en el portapapeles de este equipo.
            const long tamano = 300L * 1024 * 1024;
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            var visor = new VisorMotor("Prueba", sesion, "localhost.invalid", new byte[32]);
            VentanaMotor.Abrir(visor, estrenando: false);
            var vivo = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
            await Task.Delay(4000);
            // Sends three progress notices: hecho is 50,000,000, then 100,000,000, then
            // 150,000,000 out of 300,000,000, about 1.1 s apart. The capture is taken at the
            // half-done notice.
            for (var i = 1; i <= 3; i++)
            {
                await visor.ScriptDesarrollo($"BravatorVisor.avisos.progreso({{ titulo: 'Copiando a esta computadora (1 de 1): Instalador Windows 8.exe', hecho: {i * 50_000_000}, total: 300000000, listo: false, cancelable: true }})");
                await Task.Delay(1100);
            }
            // El aviso de progreso se captura en la esquina de abajo a la derecha del área de trabajo.
            var area = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(vivo).Handle).WorkingArea;
            CapturarArea(area.Right - 520, area.Bottom - 200, 520, 200, ruta.Replace(".png", "-copia.png"));
            // Closes the progress notice before the clipboard transfer starts.
            await visor.ScriptDesarrollo("BravatorVisor.avisos.progreso({ fin: true })");
            // Timing starts just before the transfer script and runs through the polling loop, so
            // segundos in the report covers the whole copy.
            var reloj = Stopwatch.StartNew();
            // The script announces two entries with total size T under id L1. It then sends T
            // bytes for index 0 in 16,384-byte chunks, 19,200 in all, where byte n of the stream
            // is n % 251. Every 256 chunks (4 MiB) it yields to the event loop. Finally it ends
            // both indexes, signals readiness and sets window.ppFin.
            await visor.ScriptDesarrollo($"(async () => {{ const A = BravatorVisor.avisos, T = {tamano}, t = new Uint8Array(16384);\n" +
                "  window.ppFin = false;\n" +
                "  A.portapapelesInicio(['Instalador Windows 8.exe', 'Carpeta/vacio.txt'], 'L1', T);\n" +
                "  for (let p = 0; p < T; p += t.length) {\n" +
                "    for (let k = 0; k < t.length; k++) t[k] = (p + k) % 251;\n" +
                "    A.trozoPortapapeles('L1', 0, t.slice().buffer);\n" +
                "    if ((p / t.length) % 256 === 0) await new Promise(r => setTimeout(r, 0));\n" +
                "  }\n" +
                "  A.finPortapapeles('L1', 0); A.finPortapapeles('L1', 1); A.portapapelesListo(); window.ppFin = true; })()");
            // El script vuelve antes de terminar: se espera a que marque el final.
            while (await visor.ScriptDesarrollo("window.ppFin") != "true")
            {
                // Polls every 200 ms until the script's flag reads "true"; the wait has no upper
                // bound.
                await Task.Delay(200);
            }
            await Task.Delay(1000);
            // Reads the file list from this computer's clipboard. The checks below look for one
            // path ending in .exe and one ending in Carpeta.
            var rutasPortapapeles = System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray();
            var exe = rutasPortapapeles.FirstOrDefault(x => x.EndsWith(".exe"));
            // The byte-by-byte check runs only when an .exe path exists and its length is exactly
            // 314,572,800 bytes.
            var ok = exe != null && new FileInfo(exe).Length == tamano;
            if (ok)
            {
                using var fs = System.IO.File.OpenRead(exe!);
                var bufer = new byte[1024 * 1024];
                long pos = 0;
                int leido;
                // Reads 1 MiB at a time and stops at the first byte that breaks the pattern. pos
                // carries the absolute offset, so the expected value continues across buffers.
                // Because 16,384 % 251 = 69, a chunk that is dropped or out of order shifts the
                // pattern and fails here.
                while (ok && (leido = fs.Read(bufer, 0, bufer.Length)) > 0)
                {
                    for (var i = 0; i < leido; i++)
                    {
                        // For example, the first byte of the second buffer has pos 1,048,576, and
                        // 1,048,576 % 251 = 149 is the value it must hold.
                        if (bufer[i] != (pos + i) % 251)
                        {
                            ok = false;
                            break;
                        }
                    }
                    pos += leido;
                }
            }
            // vacio is true only if a path ending in Carpeta came through and contains the
            // vacio.txt announced as Carpeta/vacio.txt.
            var carpeta = rutasPortapapeles.FirstOrDefault(x => x.EndsWith("Carpeta"));
            var vacio = carpeta != null && System.IO.File.Exists(Path.Combine(carpeta, "vacio.txt"));
            // Writes one report line holding the elapsed seconds to one decimal, every clipboard
            // path joined by " | ", and the two checks.
            System.IO.File.WriteAllText(ruta.Replace(".png", ".txt"),
                $"segundos={reloj.Elapsed.TotalSeconds:N1} portapapeles={string.Join(" | ", rutasPortapapeles)} contenido-correcto={ok} vacio={vacio}");
            pagina = vivo;
        }
        else if (pantalla == "visor-redim")
        {
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            var visor = new VisorMotor("Prueba", sesion, "localhost.invalid", new byte[32]);
            VentanaMotor.Abrir(visor, estrenando: false);
            var vivo = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
            // The window is taken out of maximised state and fixed at 900x600 at (50,50) logical
            // units, so the drag starts from a known place.
            vivo.WindowState = WindowState.Normal;
            vivo.Left = 50;
            vivo.Top = 50;
            vivo.Width = 900;
            vivo.Height = 600;
            await Task.Delay(4000);
            // A 1280x1024 canvas with a circle and a counter is redrawn about every 33 ms and fed
            // to the video element, so the resize has moving content whose shape shows any
            // stretching.
            await visor.ScriptDesarrollo("(() => { const c = document.createElement('canvas'); c.width = 1280; c.height = 1024; const g = c.getContext('2d'); let n = 0;\n" +
                "  setInterval(() => { g.fillStyle = '#246'; g.fillRect(0, 0, 1280, 1024); g.strokeStyle = '#fff'; g.lineWidth = 8;\n" +
                "    g.beginPath(); g.arc(640, 512, 400, 0, 7); g.stroke(); g.fillStyle = '#fff'; g.font = 'bold 160px sans-serif'; g.fillText(String(n++), 450, 570); }, 33);\n" +
                "  const v = document.getElementById('video'); v.srcObject = c.captureStream(30); v.play(); document.getElementById('centro').hidden = true; return 'ok'; })()");
            await Task.Delay(2000);
            // El agarre empieza justo dentro del borde derecho de la ventana, a media altura.
            var dpi = VisualTreeHelper.GetDpi(vivo);
            // Left and ActualWidth are logical units, and the DPI scale turns them into the screen
            // pixels SetCursorPos needs. At 150%, (50 + 900) × 1.5 = 1425, and the 3-pixel inset
            // gives 1422.
            var bordeX = (int)((vivo.Left + vivo.ActualWidth) * dpi.DpiScaleX) - 3;
            var alturaCentro = (int)((vivo.Top + vivo.ActualHeight / 2) * dpi.DpiScaleY);
            // PruebaAgarre blocks with Thread.Sleep, so it runs on a pool thread. This leaves the
            // UI thread free to process the drag while it happens.
            await Task.Run(() => PruebaAgarre(bordeX, alturaCentro, ruta));
            pagina = vivo;
        }
        else if (pantalla == "visor-completa")
        {
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            VentanaMotor.Abrir(new VisorMotor("Robles", sesion, "localhost.invalid", new byte[32]), estrenando: true);
            await Task.Delay(2500);
            var ventana = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
            // Full screen is entered with false and then with true, and the top 220-pixel strip is
            // captured after each; the file names mark them -plegada and -desplegada.
            ventana.PantallaCompletaDesarrollo(false);
            await Task.Delay(1200);
            // The pixel origin and width are computed once here and reused for every strip below.
            var dpi = VisualTreeHelper.GetDpi(ventana);
            var x = (int)(ventana.Left * dpi.DpiScaleX);
            var y = (int)(ventana.Top * dpi.DpiScaleY);
            var ancho = (int)(ventana.ActualWidth * dpi.DpiScaleX);
            CapturarArea(x, y, ancho, 220, ruta.Replace(".png", "-plegada.png"));
            ventana.PantallaCompletaDesarrollo(true);
            await Task.Delay(1200);
            CapturarArea(x, y, ancho, 220, ruta.Replace(".png", "-desplegada.png"));
            // La barra de pantalla completa es una ventana propia del visor.
            var barra = System.Windows.Application.Current.Windows.OfType<Window>().First(v => v.Owner == ventana);
            // Looks for a visible button whose tooltip is exactly the string Desconectar and
            // raises Click on it directly, without mouse input. If no such button is found,
            // nothing is raised.
            var boton = Descendientes(barra).OfType<System.Windows.Controls.Button>().FirstOrDefault(
                b => b.ToolTip as string == "Desconectar" && b.IsVisible);
            boton?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(1500);
            CapturarArea(x, y, ancho, 220, ruta.Replace(".png", "-desconectar.png"));
            System.Windows.Input.Keyboard.Focus(ventana);
            NativeMouse.Evento(NativeMouse.MOUSEEVENTF_LEFTDOWN);
            NativeMouse.Evento(NativeMouse.MOUSEEVENTF_LEFTUP);
            await Task.Delay(400);
            // La barra se arrastra desde su encabezado
            var encabezado = Descendientes(barra).OfType<System.Windows.Controls.Border>().FirstOrDefault(
                b => b.ToolTip as string == "Arrastra para mover la barra");
            if (encabezado != null)
            {
                // The header's centre is converted to screen coordinates. With the button held,
                // the cursor then moves right in 20 steps of 60 pixels (1,200 pixels in all), 30
                // ms apart, before release.
                var arriba = encabezado.PointToScreen(new System.Windows.Point(encabezado.ActualWidth / 2, encabezado.ActualHeight / 2));
                NativeMouse.SetCursorPos((int)arriba.X, (int)arriba.Y);
                await Task.Delay(150);
                NativeMouse.Evento(NativeMouse.MOUSEEVENTF_LEFTDOWN);
                for (var i = 1; i <= 20; i++)
                {
                    NativeMouse.SetCursorPos((int)arriba.X + i * 60, (int)arriba.Y);
                    await Task.Delay(30);
                }
                NativeMouse.Evento(NativeMouse.MOUSEEVENTF_LEFTUP);
                await Task.Delay(500);
                CapturarArea(x, y, ancho, 220, ruta.Replace(".png", "-movida.png"));
            }
            pagina = ventana;
        }
        else if (pantalla == "visor-menu")
        {
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            VentanaMotor.Abrir(new VisorMotor("Robles", sesion, "localhost.invalid", new byte[32]), estrenando: true);
            await Task.Delay(2500);
            var ventana = System.Windows.Application.Current.Windows.OfType<VentanaMotor>().First();
            // A fixed position and Activate put the window in front, so the menu capture starts at
            // a known spot.
            ventana.Left = 40;
            ventana.Top = 40;
            ventana.Activate();
            // Opens the submenu of the first MenuItem in the window's visual tree; if there is
            // none, the capture shows the window without an open menu.
            var barra = DescendientesMenu(ventana).OfType<System.Windows.Controls.MenuItem>().FirstOrDefault();
            if (barra != null)
            {
                barra.IsSubmenuOpen = true;
            }
            await Task.Delay(800);
            // Con DPI de Windows el ancho lógico de la ventana no es el de la imagen.
            var dpi = VisualTreeHelper.GetDpi(ventana);
            // The window's top-left is scaled to pixels; the width and height are fixed at 700x420
            // pixels.
            CapturarArea((int)(ventana.Left * dpi.DpiScaleX), (int)(ventana.Top * dpi.DpiScaleY), 700, 420, ruta.Replace(".png", "-menu.png"));
            // Se cierra el menú y se pulsa Desconectar para capturar lo que muestra.
            var abierto = DescendientesMenu(ventana).OfType<System.Windows.Controls.MenuItem>().FirstOrDefault();
            if (abierto != null)
            {
                abierto.IsSubmenuOpen = false;
            }
            // As in the full-screen branch, the Desconectar button is found by its exact tooltip
            // and clicked by raising Click.
            var termCaptura = DescendientesMenu(ventana).OfType<System.Windows.Controls.Button>().FirstOrDefault(b => b.ToolTip as string == "Desconectar");
            termCaptura?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(800);
            // The 600x200 strip ends at the window's right edge: its left is the right edge in
            // pixels minus 600.
            CapturarArea((int)((ventana.Left + ventana.ActualWidth) * dpi.DpiScaleX) - 600, (int)(ventana.Top * dpi.DpiScaleY), 600, 200, ruta.Replace(".png", "-desconectar.png"));
            pagina = ventana;
        }
        else if (pantalla == "tunel")
        {
            // Se arma aqui y no por el visor: el demo no tiene motor detras.
            var sesion = new SesionMotorDto(Guid.NewGuid(), "x", System.Text.Json.JsonDocument.Parse("[]").RootElement, DateTimeOffset.Now);
            var visor = new VisorMotor("Robles", sesion, "localhost.invalid", new byte[32]);
            // The tunnel is opened on the viewer's Tuneles before VentanaTunel is created from
            // that viewer.
            visor.Tuneles.Abrir(18222, "192.168.1.10", 22);
            var ventana = new VentanaTunel(visor);
            ventana.Show();
            await Task.Delay(1200);
            pagina = ventana;
        }
        else if (pantalla == "propia")
        {
            var ventana = new PropiaLocalWindow();
            ventana.Show();
            pagina = ventana;
            await Task.Delay(1500);
        }

        // Every branch reaches this point. The window in pagina is rendered to ruta, even when the
        // branch already wrote its own files, and then SalirDeVerdad is called to close the
        // application.
        Guardar(pagina, ruta);
        Bandeja.SalirDeVerdad();
    }

    /// <summary>Toma de la pantalla el área de la ventana, la guarda como PNG y devuelve el SHA-256 del
    /// archivo en hexadecimal.</summary>
    private static string CapturarPantalla(Window w, string ruta)
    {
        // Logical Left, Top and size are scaled by the window's DPI to get the pixel rectangle.
        // Unlike Guardar, this copies real screen pixels, including the frame and anything
        // covering the window.
        var dpi = VisualTreeHelper.GetDpi(w);
        var x = (int)(w.Left * dpi.DpiScaleX);
        var y = (int)(w.Top * dpi.DpiScaleY);
        var ancho = (int)(w.ActualWidth * dpi.DpiScaleX);
        var alto = (int)(w.ActualHeight * dpi.DpiScaleY);
        using var imagen = new System.Drawing.Bitmap(ancho, alto);
        using (var g = System.Drawing.Graphics.FromImage(imagen))
        {
            g.CopyFromScreen(x, y, 0, 0, imagen.Size);
        }
        imagen.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
        // The hash is taken from the saved file rather than from the bitmap, so two calls compare
        // encoded PNGs.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(ruta)));
    }

    /// <summary>Toma de la pantalla un rectángulo en píxeles y lo guarda como PNG.</summary>
    private static void CapturarArea(int x, int y, int ancho, int alto, string ruta)
    {
        // Coordinates and size are screen pixels, not WPF units; ancho and alto must be positive
        // for the Bitmap constructor.
        using var imagen = new System.Drawing.Bitmap(ancho, alto);
        using (var g = System.Drawing.Graphics.FromImage(imagen))
        {
            g.CopyFromScreen(x, y, 0, 0, imagen.Size);
        }
        imagen.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>Dibuja el contenido de la ventana sobre el fondo de la aplicación y lo guarda como PNG.</summary>
    private static void Guardar(Window w, string ruta)
    {
        // The cast requires Content to be a FrameworkElement. The bitmap is the content's logical
        // size times the DPI scale, and passing the matching pixels per inch makes WPF draw at
        // that scale; at 125%, 800 wide becomes 1000 pixels.
        var contenido = (FrameworkElement)w.Content;
        var dpi = VisualTreeHelper.GetDpi(w);
        var mapa = new RenderTargetBitmap((int)(contenido.ActualWidth * dpi.DpiScaleX), (int)(contenido.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // The background brush is drawn first so transparent parts of the content come out in the
        // application's colour; swapping the two Render calls would paint it over the content.
        // FindResource throws if the brush key is missing.
        var fondo = new DrawingVisual();
        using (var dc = fondo.RenderOpen())
        {
            dc.DrawRectangle((Brush)System.Windows.Application.Current.FindResource("ApplicationBackgroundBrush"), null,
                new Rect(0, 0, contenido.ActualWidth, contenido.ActualHeight));
        }
        mapa.Render(fondo);
        mapa.Render(contenido);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(mapa));
        using var archivo = System.IO.File.Create(ruta);
        png.Save(archivo);
    }

    /// <summary>Todos los descendientes del árbol visual, en profundidad.</summary>
    internal static IEnumerable<DependencyObject> Descendientes(DependencyObject d)
    {
        // Recursive pre-order walk: each child is yielded before its own children. It is lazy, so
        // FirstOrDefault callers stop it at the first match.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var hijo = VisualTreeHelper.GetChild(d, i);
            yield return hijo;
            foreach (var nieto in Descendientes(hijo))
            {
                yield return nieto;
            }
        }
    }

    /// <summary>Todos los descendientes del árbol visual, en profundidad.</summary>
    internal static IEnumerable<DependencyObject> DescendientesMenu(DependencyObject d)
    {
        // The same pre-order walk as Descendientes, used for the lookups in the viewer menu
        // branch.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var hijo = VisualTreeHelper.GetChild(d, i);
            yield return hijo;
            foreach (var nieto in DescendientesMenu(hijo))
            {
                yield return nieto;
            }
        }
    }

    /// <summary>Arrastra desde justo dentro del borde derecho de la ventana hacia la derecha y captura la zona a
    /// medio arrastre, antes de soltar, y 150 ms y 1 s después de soltar.</summary>
    private static void PruebaAgarre(int bordeX, int alturaCentro, string ruta)
    {
        // Everything here runs on a pool thread and is timed with Thread.Sleep. The cursor moves
        // 30 steps of 12 pixels (360 pixels) at 40 ms each. The step-15 capture catches the drag
        // at 180 pixels.
        Raton.Mover(bordeX, alturaCentro);
        Thread.Sleep(200);
        Raton.Abajo();
        Thread.Sleep(100);
        for (var i = 1; i <= 30; i++)
        {
            Raton.Mover(bordeX + i * 12, alturaCentro);
            Thread.Sleep(40);
            if (i == 15)
            {
                CapturarArea(50, 50, 1400, 900, ruta.Replace(".png", "-medio.png"));
            }
        }
        Thread.Sleep(300);
        // All four captures share the fixed 1400x900 pixel area at (50,50), so they can be
        // compared frame to frame.
        CapturarArea(50, 50, 1400, 900, ruta.Replace(".png", "-antes-de-soltar.png"));
        Raton.Arriba();
        Thread.Sleep(150);
        CapturarArea(50, 50, 1400, 900, ruta.Replace(".png", "-soltado-150ms.png"));
        Thread.Sleep(1000);
        CapturarArea(50, 50, 1400, 900, ruta.Replace(".png", "-soltado-1s.png"));
    }

    /// <summary>Mueve el puntero y aprieta o suelta el botón izquierdo del ratón.</summary>
    private static class Raton
    {
        /// <summary>
        /// SetCursorPos takes screen pixel coordinates, which is why callers scale WPF positions by
        /// DPI first.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint banderas, int x, int y, int datos, nint extra);

        public static void Mover(int x, int y)
        {
            SetCursorPos(x, y);
        }

        public static void Abajo()
        {
            mouse_event(0x0002, 0, 0, 0, IntPtr.Zero);
        }

        public static void Arriba()
        {
            mouse_event(0x0004, 0, 0, 0, IntPtr.Zero);
        }
    }
}
