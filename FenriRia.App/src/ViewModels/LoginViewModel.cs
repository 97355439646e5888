/*
 * Drives a step-by-step sign-in. Ingresar reads the password through LeerContrasena and calls
 * Login with the remembered device token. Procesar then acts on the response's Paso. On "listo" it
 * starts the session and raises Completado. On "totp" it stores the challenge and asks for a code.
 * On "configurar_totp" it also fetches a QR code and secret for the phone app. Verificar sends the
 * code with that stored challenge, and every server call goes through Ejecutar, which clears the
 * error, sets the busy flag and turns ErrorApi into a message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenriRia.App.Servicios;
using QRCoder;

namespace FenriRia.App.ViewModels;

/// <summary>
/// El acceso en pasos: correo y contraseña, código de seis dígitos
/// y, la primera vez, la configuración de la app del teléfono. La
/// contraseña no vive aquí: llega de la caja del formulario solo en
/// el instante del ingreso.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly ApiCuentas _api;
    private readonly SesionApp _sesion;
    private readonly AlmacenLocal _almacen;

    public LoginViewModel(ApiCuentas api, SesionApp sesion, AlmacenLocal almacen)
    {
        _api = api; _sesion = sesion; _almacen = almacen;
        // The flow starts at the email step, and Recordar starts true, so a successful sign-in
        // saves the session unless the box is cleared.
        _paso = "correo"; _correo = ""; _codigo = ""; _recordar = true;
    }

    /// <summary>Devuelve la contraseña escrita (la vista la entrega al vivo).</summary>
    public Func<string>? LeerContrasena { get; set; }

    public event Action? Completado;

    /// <summary>
    /// Set only by Procesar. Verificar dereferences it with !, so it relies on the code steps being
    /// reached through Procesar.
    /// </summary>
    private string? _desafio;

    [ObservableProperty] private string _paso; // correo | totp | configurar
    [ObservableProperty] private string _correo;
    [ObservableProperty] private string _codigo;
    [ObservableProperty] private bool _recordar;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _ocupado;

    // Para el paso de configurar:
    [ObservableProperty] private BitmapImage? _qr;
    [ObservableProperty] private string? _secretoTexto;

    [ObservableProperty] private bool _mostrarOlvido;

    public bool EnCorreo => Paso == "correo";
    public bool EnTotp => Paso == "totp";
    public bool EnConfigurar => Paso == "configurar";

    /// <summary>
    /// EnCorreo, EnTotp and EnConfigurar have no backing fields, so bindings to them refresh only
    /// because of these notifications.
    /// </summary>
    partial void OnPasoChanged(string value)
    {
        OnPropertyChanged(nameof(EnCorreo));
        OnPropertyChanged(nameof(EnTotp));
        OnPropertyChanged(nameof(EnConfigurar));
    }

    [RelayCommand]
    private void AlternarOlvido() => MostrarOlvido = !MostrarOlvido;

    [RelayCommand]
    private async Task Ingresar()
    {
        // If the view never set LeerContrasena, the password is empty and the check below rejects
        // the attempt.
        var contraseña = LeerContrasena?.Invoke() ?? "";
        // The only email check is the presence of '@'. Trimming happens only when the email is
        // sent.
        if (!Correo.Contains('@') || contraseña.Length == 0)
        { Error = "Escribe tu correo y tu contraseña."; return; }

        await Ejecutar(async () =>
        {
            var r = await _api.Login(Correo.Trim(), contraseña, _almacen.TokenDispositivoRecordado);
            await Procesar(r);
        });
    }

    [RelayCommand]
    private async Task Verificar()
    {
        // Only the trimmed length is checked, not whether the characters are digits. "123456 "
        // passes, but "12345" does not.
        if (Codigo.Trim().Length != 6)
        { Error = "El código debe tener 6 dígitos."; return; }

        await Ejecutar(async () =>
        {
            // During setup the code confirms the newly configured app, otherwise it is a normal
            // second-factor check. Both send Recordar.
            var r = Paso == "configurar"
                ? await _api.ConfirmarTotp(_desafio!, Codigo.Trim(), Recordar)
                : await _api.Totp(_desafio!, Codigo.Trim(), Recordar);
            await Procesar(r);
        });
    }

    [RelayCommand]
    private void Volver()
    {
        // _desafio is left as is; the next Ingresar response replaces it.
        Paso = "correo";
        Codigo = "";
        Error = null;
    }

    private async Task Procesar(RespuestaAuth r)
    {
        switch (r.Paso)
        {
            case "listo":
                await _sesion.Iniciar(r);
                if (Recordar) await _sesion.GuardarEnEsteEquipo();
                Completado?.Invoke();
                break;

            case "totp":
                _desafio = r.Desafio;
                Codigo = "";
                Paso = "totp";
                break;

            case "configurar_totp":
                _desafio = r.Desafio;
                var config = await _api.ConfigurarTotp(_desafio!);
                // On a setup error the step stays unchanged and only the message is shown.
                if (config.Paso == "error") { Error = config.Error; return; }
                // Groups of four: a 10-character secret gives (10+3)/4 = 3 groups, "AAAA BBBB CC".
                SecretoTexto = AgruparSecreto(config.SecretoTotp ?? "");
                Qr = GenerarQr(config.UriTotp ?? "");
                Codigo = "";
                Paso = "configurar";
                break;

            default:
                Error = r.Error ?? "No se pudo iniciar sesión.";
                break;
        }
    }

    /// <summary>
    /// Only ErrorApi becomes a message. Other exceptions propagate, though finally still clears
    /// Ocupado.
    /// </summary>
    private async Task Ejecutar(Func<Task> accion)
    {
        Error = null;
        Ocupado = true;
        try { await accion(); }
        catch (ErrorApi ex) { Error = ex.Message; }
        finally { Ocupado = false; }
    }

    /// <summary>El secreto en grupos de cuatro, para leerlo con facilidad.</summary>
    private static string AgruparSecreto(string s)
        => string.Join(" ",
            Enumerable.Range(0, (s.Length + 3) / 4)
                      .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));

    private static BitmapImage GenerarQr(string uri)
    {
        using var gen = new QRCodeGenerator();
        using var datos = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        // Each module is 6 pixels wide. The byte arrays are the RGB colours of the dark and light
        // modules.
        var png = new PngByteQRCode(datos)
            .GetGraphic(6, new byte[] { 74, 27, 12 }, new byte[] { 255, 255, 255 });

        var img = new BitmapImage();
        using var ms = new MemoryStream(png);
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream at the end
        // of the method is fine. Freeze makes the image usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
