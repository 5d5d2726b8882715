/*
 * Holds a terminal's name with its gates and airlines; both lists start empty.
 */
using System.Collections.Generic;

namespace OSM2Airport
{
	public class Terminal
	{
        public string Name { get; set; }
        public List<Gate> Gates { get; set; } = new List<Gate>();
        public List<string> Airlines { get; set; } = new List<string>();
        public Terminal()
		{
		}
	}
}
