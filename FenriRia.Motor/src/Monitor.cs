namespace FenriRia.Motor;

/// <summary>
/// Un monitor conectado: su número, el adaptador y la salida, su posición y tamaño, y si es
/// el principal.
/// </summary>
public sealed record Monitor(int Numero, uint Adaptador, uint Salida, int Izquierda, int Arriba, int Ancho, int Alto, bool Principal);
