/*
 * Overwrites the engine's password with a fresh one, deletes the agent's machine-wide key, then
 * removes the agent folder. Returns 1 only when deleting the folder throws IOException, otherwise
 * 0.
 */
namespace FenriRia.Agente;

using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>La parte offline del borrado. No se deja una palabra de paso vieja viva en un equipo dado de baja.</summary>
public static class Desinstalacion
{
  public static async Task<int> BorrarDatos()
  {
    var motor=new MotorRustDesk(new OpcionesAgente(),NullLogger<MotorRustDesk>.Instance);
    if(motor.Ruta!=null)
    {
      try
      {
        // Joins two generated passwords into one, and ignores any failure so the key and folder
        // cleanup still run.
        await motor.AplicarSoloContrasena(MotorRustDesk.GenerarContrasena()+MotorRustDesk.GenerarContrasena(),CancellationToken.None);
      }
      catch(Exception)
      {
      }
    }
    // Checks both providers, each inside its own try, so an error in one still lets the other be
    // checked.
    foreach(CngProvider proveedor in new[]{AlmacenAgente.Tpm,CngProvider.MicrosoftSoftwareKeyStorageProvider})
    {
      try
      {
        if(CngKey.Exists(AlmacenAgente.NombreLlave,proveedor,CngKeyOpenOptions.MachineKey))
          CngKey.Open(AlmacenAgente.NombreLlave,proveedor,CngKeyOpenOptions.MachineKey).Delete();
      }
      catch(CryptographicException)
      {
      }
    }
    try
    {
      if(Directory.Exists(AlmacenAgente.Carpeta))
        Directory.Delete(AlmacenAgente.Carpeta,true);
    }
    catch(IOException)
    {
      return 1;
    }
    return 0;
  }
}
