/*
 * Shape shared by map elements: a numeric id, string tags, and referenced elements.
 */
using System.Collections.Generic;

namespace OSM2Airport
{
    public interface IElement
    {
        public ulong id { get; set; }
        public Dictionary<string, string> tags { get; set; }
        public List<IElement> references { get; set; }
    }
}
