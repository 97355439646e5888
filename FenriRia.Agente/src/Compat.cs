namespace FenriRia.Agente;

using System.IO.Pipes;
using System.Security.Cryptography;

/// <summary>Detalles de la plataforma reunidos en un solo lugar.</summary>
internal static class Compat
{
  /// <summary>
  /// Creating the pipe fails if an instance with that name already exists.
  /// </summary>
  public static PipeOptions PrimeraInstancia => PipeOptions.FirstPipeInstance;

  public static async Task<byte[]> Sha256Async(Stream flujo, CancellationToken ct)
  {
    return await SHA256.HashDataAsync(flujo, ct);
  }
}
