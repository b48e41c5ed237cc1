/*
 * Holds one student's record: ID, name, school and level, presence flag, seat, card number and
 * last enter and leave times.
 */
namespace CyleLio.Classes
{
    public class Student
    {
        public int ID { get; set; }

        public string Name { get; set; }
        public string SchoolAndLevel { get; set; }
        public bool Enter { get; set; }
        public string SeatID{ get; set; }
        public string CardNumber { get; set; }
        public string LastEnter { get; set; }
        public string LastLeave { get; set; }

        /// <summary>
        /// Starts as true on each new instance.
        /// </summary>
        public bool SMSSend { get; set; } = true;
    }
}
