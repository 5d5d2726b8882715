/*
 * Named gate with an optional size limit and an optional owning Terminal, both null until set.
 */
namespace OSM2Airport
{
    public class Gate
    {
        public string Name { get; set; }
        public int? SizeLimit { get; set; } = null;

        public Terminal Terminal { get; set; } = null;

        public Gate(string name)
        {
            Name = name;
        }
    }
}
