namespace FenriRia.Agente;

/// <summary>Se escribe desde un hilo y se lee desde otro; el campo es <c>volatile</c> para que cada lectura vea el último
/// valor.</summary>
public sealed class InterruptorMotor
{
  /// <summary>
  /// Volatile gives visibility only. Single reads and writes need nothing more.
  /// </summary>
  private volatile bool _servidor;

  public bool Servidor
  {
    get => _servidor;
    set => _servidor = value;
  }
}
