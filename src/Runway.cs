using System.Windows;

namespace OSM2Airport
{
    /// <summary>
    /// There are two runways for each road
    /// </summary>
    public class Runway
    {
        /// <summary>
        /// Runway name, on start side
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The runway at the opposite end of the same strip.
        /// </summary>
        public Runway Reciprocal { get; set; }
        /// <summary>
        /// Center of the runway for start side
        /// </summary>
        public Point Threshold { get; set; }
        public bool IsActive { get; set; }
        public int Landings { get; set; }
        public int Takeoffs { get; set; }
        /// <summary>
        /// The neighbouring runway in the same direction, if any.
        /// </summary>
        public Runway Parallel { get; set; }
        public Road Road { get; set; }
        public Runway()
        {
        }
        public bool HasLetter
        {
            // A letter only counts after the first character, so Name must not be null; "09L" is
            // true and "L" is false.
            get { return Name.IndexOf('L') > 0 || Name.IndexOf('R') > 0 || Name.IndexOf('C') > 0; }
        }
    }
}
