/*
 * Empty class holding no state, with only a parameterless constructor.
 */
namespace OSM2Airport
{
    public class GroundMap
    {
        public GroundMap()
        {
        }
    }
}
