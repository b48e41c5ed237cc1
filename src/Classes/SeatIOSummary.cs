/*
 * Holds integer tallies: enter, leave and unregistered counts, plus six counts, one for each
 * pairing of zone A or B with class A, B or C.
 */
namespace CyleLio.Classes
{
    public class SeatIOSummary
    {
        public int Enter { get; set; }
        public int Leave { get; set; }
        public int Unreg { get; set; }
        public int ZoneAClassA { get; set; }
        public int ZoneAClassB { get; set; }
        public int ZoneAClassC { get; set; }
        public int ZoneBClassA { get; set; }
        public int ZoneBClassB { get; set; }
        public int ZoneBClassC { get; set; }
    }
}
