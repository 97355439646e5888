using FenriRia.Cripto;

namespace FenriRia.App.Servicios;

/// <summary>
/// Guarda en la bóveda de la cuenta la contraseña de acceso de este equipo, la que usa el
/// servicio para acceso sin nadie del otro lado.
/// </summary>
public class BovedaEsteEquipo
{
    private readonly ApiCuentas _api;
    private readonly SesionApp _sesion;
    private readonly RustDesk _rustDesk;
    private readonly AlmacenLocal _almacen;
    private readonly ClienteAgente _agente;

    public BovedaEsteEquipo(ApiCuentas api, SesionApp sesion, RustDesk rustDesk, AlmacenLocal almacen, ClienteAgente agente)
    {
        _api = api;
        _sesion = sesion;
        _rustDesk = rustDesk;
        _almacen = almacen;
        _agente = agente;
    }

    /// <summary>La contraseña que usa el servicio, si responde.</summary>
    public async Task<(bool Ok, string? Contrasena)> ContrasenaDelAgente()
    {
        // Waits 800 ms to connect. No reply and a refusal both come back as (false, null).
        var r = await _agente.Pedir(new CanalAgente.Peticion("contrasena"), 800);
        return r is { Ok: true } ? (true, r.Contrasena) : (false, null);
    }

    /// <summary>Pide al servicio una contraseña nueva; devuelve el error, o null si salió bien.</summary>
    public async Task<string?> RotarEnAgente()
    {
        // Gives the service 5000 ms to connect, longer than the status queries. Null means it
        // never answered.
        var r = await _agente.Pedir(new CanalAgente.Peticion("rotar-contrasena"), 5000);
        return r is null ? "El servicio de FenriRia no responde en este equipo."
             : r.Ok ? null : r.Error;
    }

    /// <summary>
    /// An empty id counts as no id, so the caller falls back to RustDesk.
    /// </summary>
    public async Task<string?> IdDelAgente() =>
        (await _agente.Pedir(new CanalAgente.Peticion("estado"), 800)) is { Ok: true } r && r.RustDeskId is { Length: > 0 } id ? id : null;

    /// <summary>
    /// Guarda en la bóveda la contraseña de este equipo y, con el servicio presente, deja al
    /// equipo inscrito con su agente.
    /// </summary>
    /// <param name="forzar">Pide contraseña nueva aunque la del equipo ya esté en la bóveda: el reset desde la cuenta.</param>
    public async Task<string?> Proteger(bool forzar)
    {
        // Null here means nothing to report. It is returned without an active session, a known
        // device, or "Aprobado" status.
        if (!_sesion.Activa || _sesion.Dispositivo is not { } disp || _sesion.EstadoDispositivo != "Aprobado")
            return null;

        // The service's id takes priority. The local RustDesk id is used only when the service
        // gives none.
        var rid = await IdDelAgente() ?? await _rustDesk.ObtenerId();
        var uuid = RustDesk.Uuid();
        if (rid is null || uuid is null) return null;

        try
        {
            // The claim comes before reading the status. Only the owner goes on to upload
            // anything.
            await _api.Reclamar(rid, uuid);
            var estado = await _api.EstadoEquipo(rid);
            if (!estado.EsDueno) return null;

            var agente = await _agente.Pedir(new CanalAgente.Peticion("estado"), 800);
            if (agente is { Ok: true })
            {
                // Con el servicio presente se inscribe por él cuando se fuerza, aún no hay versión,
                // hay una rotación pendiente, el equipo figura sin agente o el agente no está inscrito.
                if (forzar || estado.Version == 0 || estado.RotacionPendiente || !estado.ConAgente || !agente.Inscrito)
                    return await InscribirConAgente(rid, disp);
                return null;
            }

            // Sin servicio: la contraseña guardada localmente se cifra y se sube desde aquí.
            var propia = _almacen.ContrasenaEsteEquipo;
            if (propia is null) return null;
            // Without forzar, an existing version with no pending rotation is left as is.
            if (!forzar && estado.Version > 0 && !estado.RotacionPendiente) return null;

            // The next version follows the stored one, for example 3 becomes 4.
            var version = estado.Version + 1;
            var llave = Boveda.NuevaLlaveEquipo();
            try
            {
                var cifrado = Boveda.CifrarSecreto(propia, llave, rid, version);
                await SubirConSobres(rid, disp, version, cifrado, llave);
            }
            finally
            {
                // The device key is zeroed even if encryption or the upload throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(llave);
            }
            return "La contraseña de este equipo quedó guardada en tu bóveda.";
        }
        catch (ErrorApi ex) { return "No se pudo guardar en la bóveda: " + ex.Message; }
        catch (System.Security.Cryptography.CryptographicException) { return "No se pudo preparar la llave del equipo."; }
    }

    /// <summary>El agente prepara la contraseña cifrada; aquí se reparten los sobres, se autoriza su llave pública y se le pide confirmar.</summary>
    private async Task<string?> InscribirConAgente(string rid, Guid disp)
    {
        // An expired session is raised as ErrorApi, so Proteger's handler turns it into the error
        // message.
        var acceso = await _sesion.AccesoVigente() ?? throw new ErrorApi(System.Net.HttpStatusCode.Unauthorized, "Tu sesión expiró.");
        var r = await _agente.Pedir(new CanalAgente.Peticion("inscribir", acceso, disp), 1500);
        if (r is not { Ok: true, Sobre: not null, Cifrado: not null, PublicaAgente: not null })
            return "El agente de este equipo no pudo preparar la contraseña: " + (r?.Error ?? "no respondió");

        // The service's envelope is opened with the session's encryption key. That recovers the
        // device key to rewrap for each recipient.
        var llave = Boveda.Abrir(r.Sobre, _sesion.Llaves.Cifrado);
        try { await SubirConSobres(rid, disp, r.Version, r.Cifrado, llave); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(llave); }

        // The timestamp is signed together with the service's public key, and the same value is
        // sent.
        var tiempo = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await _api.AutorizarAgente(rid, disp, r.PublicaAgente, tiempo,
            _sesion.Llaves.Firmar(MensajesFirmados.AutorizarAgente(rid, r.PublicaAgente, tiempo)));

        // The service is asked to confirm only after the upload and the key authorization succeed.
        var fin = await _agente.Pedir(new CanalAgente.Peticion("confirmar"), 1500);
        return fin is { Ok: true }
            ? "Contraseña nueva en la bóveda. Este equipo la renovará solo en cada reinicio."
            : "La bóveda quedó lista, pero el agente no confirmó: " + (fin?.Error ?? "no respondió");
    }

    private async Task SubirConSobres(string rid, Guid disp, int version, byte[] cifrado, byte[] llave)
    {
        // One envelope of the device key is made per recipient, each wrapped with that recipient's
        // public key.
        var sobres = (await _api.Destinatarios(rid))
            .Select(d => (d.Id, Sobre: Boveda.Envolver(llave, d.PublicaCifrado))).ToList();
        // The signature covers the same rid, version, 0, ciphertext and envelopes sent on the next
        // line.
        var firma = _sesion.Llaves.Firmar(MensajesFirmados.Secreto(rid, version, 0, cifrado, sobres));
        await _api.GuardarSecreto(rid, disp, version, 0, cifrado, sobres, firma);
    }
}
