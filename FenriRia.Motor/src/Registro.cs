/// <summary>La escritura de la bitácora: una línea con la hora, y al pasar de 1 MB se rota a motor.1.log.</summary>
internal static partial class Registro
{
    const long Maximo = 1024 * 1024;

    public static void Escribir(string texto)
    {
        lock (Candado)
        {
            try
            {
                if (!_carpetaLista)
                {
                    AsegurarCarpeta();
                    _carpetaLista = true;
                }
                var archivo = new FileInfo(Ruta);
                if (archivo.Exists && archivo.Length > Maximo)
                    File.Move(Ruta, Path.Combine(archivo.DirectoryName!, "motor.1.log"), overwrite: true);
                File.AppendAllText(Ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {texto}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // La bitácora nunca tumba el motor.
            }
        }
    }
}

/// <summary>La versión del Motor (la de su ensamblado), como mayor.menor.compilación.</summary>
internal static class Version
{
    public static string Actual { get; } = typeof(Version).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
