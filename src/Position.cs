/*
 * Latitude and longitude pair where either coordinate may be null, set through the constructor or
 * properties.
 */
namespace OSM2Airport
{
    public class Position
    {
        public Position(double? lat, double? lon)
        {
            Latitude = lat;
            Longitude = lon;
        }


        public double? Latitude { get; set; } = null;
        public double? Longitude { get; set; } = null;
    }
}
