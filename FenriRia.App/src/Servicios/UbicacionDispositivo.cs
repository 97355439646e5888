using Windows.Devices.Geolocation;

namespace FenriRia.App.Servicios;

/// <summary>
/// Donde esta el equipo. Se manda para dibujarlo en el mapa de la consola.
/// </summary>
public record UbicacionDto(double Lat, double Lon, double? Precision);

/// <summary>
/// Posicion del equipo con el servicio de ubicacion de Windows. Si el usuario no
/// da permiso, no se vuelve a preguntar y se devuelve null. En muchas PCs no hay
/// GPS ni fix de red: entonces tambien null, no es un error.
/// </summary>
public static class UbicacionDispositivo
{
    /// <summary>
    /// Static cache with no locking.
    /// </summary>
    private static UbicacionDto? _ultima;
    private static DateTime _cuando = DateTime.MinValue;
    private static bool _sinPermiso;

    public static async Task<UbicacionDto?> Obtener()
    {
        // A denial sticks for the life of the process. Access is never requested again.
        if (_sinPermiso) return null;
        // Se cachea un rato para no repetir la consulta al sensor a cada rato.
        if (DateTime.UtcNow - _cuando < TimeSpan.FromMinutes(10)) return _ultima;
        try
        {
            var tarea = Leer();
            _ultima = await Task.WhenAny(tarea, Task.Delay(TimeSpan.FromSeconds(4))) == tarea
                ? await tarea : null;
        }
        catch (Exception)
        {
            // Sin sensor o sin servicio: se devuelve null, no se cae.
            _ultima = null;
        }
        // Set even after a failure or a 4 s timeout, so a null is also kept for 10 minutes.
        _cuando = DateTime.UtcNow;
        return _ultima;
    }

    private static async Task<UbicacionDto?> Leer()
    {
        if (await Geolocator.RequestAccessAsync() != GeolocationAccessStatus.Allowed)
        {
            _sinPermiso = true;
            return null;
        }
        var pos = await new Geolocator { DesiredAccuracy = PositionAccuracy.Default }
                        .GetGeopositionAsync(TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(4));
        var c = pos.Coordinate;
        return new(c.Point.Position.Latitude, c.Point.Position.Longitude, c.Accuracy);
    }
}
