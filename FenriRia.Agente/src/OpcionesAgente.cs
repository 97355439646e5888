/*
 * Holds mutable agent settings; each string starts empty, and the inactivity value starts at ten.
 */
namespace FenriRia.Agente;

public class OpcionesAgente
{
    public string Servidor { get; set; } = "";
    public string ServidorId { get; set; } = "";
    public string ServidorRelay { get; set; } = "";
    public string ClaveServidor { get; set; } = "";
    public string MotorRuta { get; set; } = "";
    public string RutaRustDesk { get; set; } = "";
    /// <summary>
    /// Nothing here checks the range, so zero or negative values are kept as assigned.
    /// </summary>
    public int CierreInactividadMin { get; set; } = 10;
}
