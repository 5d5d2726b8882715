/*
 * Keeps a shared static list of segments and finds where one segment crosses segments carrying
 * other ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace OSM2Airport
{
    public class Segment
    {
        static public List<Segment> segments = new List<Segment>();
        public ulong id { get; set; }
        public int index { get; set; }
        public Vector2 a { get; set; }
        public Vector2 b { get; set; }
        public record Cross(ulong road, int index, Vector2 contact);
        public static List<Cross> GetCrosses(Segment segment)
        {
            // Segments with the queried id are skipped, so a road never reports crossing itself.
            // Each hit stores the other segment's id, the queried segment's index and the contact
            // point, and hits are ordered by the other segment's index.
            return segments.Where(o => o.id != segment.id 
                                    && Vector2.SegmentIntersection(segment.a, segment.b, o.a, o.b).Item2 != null)
                            .OrderBy(o=>o.index)
                            .Select(o=>new Cross(o.id,segment.index, Vector2.SegmentIntersection(segment.a, segment.b, o.a, o.b).Item1))
                            .ToList();
        }
    }
}
