// STAND-IN for the Motor's remote-session engine: the service mode that serves viewers over WebRTC, the capture agents
// it starts in each session, the volatile desktop, the clipboard promise on the equipo and the installation checks.
// That engine needs a WebRTC stack, screen capture and a video codec, and is not rebuilt here. These classes hold only
// the members that Program.Main calls, and do no more than let it run through.
namespace FenriRia.Motor;

public static class Motor
{
    /// <summary>El modo servicio: sin motor de sesiones, lo dice en la bitácora y espera a que el proceso termine.</summary>
    public static async Task Consumir()
    {
        Registro.Escribir("Esta compilación no sirve sesiones: el motor de sesiones es un sustituto.");
        await Task.Delay(Timeout.Infinite);
    }
}

public static class MotorDeCaptura
{
    public static void Correr() => Registro.Escribir("Sin motor de captura en esta compilación.");
}

public static class EscritorioVolatilWindows
{
    public static void Correr() => Registro.Escribir("Sin escritorio volátil en esta compilación.");
}

public static class CapturaInvisible
{
    public static void Iniciar() { }
}

public static class PromesaEnEquipo
{
    /// <summary>Sin motor de sesiones no hay nada que ofrecer en el equipo.</summary>
    public static bool Consumida() => true;

    public static void Correr() { }
}

public static class LanzadorAgente
{
    /// <summary>Este sustituto no lanza agentes, así que no hay ninguno que cerrar.</summary>
    public static void CerrarTodo() { }
}

public static class SeguridadInstalacion
{
    public static void Conciliar() { }
}
