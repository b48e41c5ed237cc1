/*
 * Holds one history record: an image, student and seat details, card number, whether it was an
 * entry, and the log time as text.
 */
namespace CyleLio.Classes
{
    using System.Windows.Media.Imaging;

    public class HistoryItem
    {
        public BitmapImage Image { get; set; }
        public int ID{ get; set; }
        public int StudentID { get; set; }
        public string StudentName { get; set; }
        public string SeatID { get; set; }
        public string CardNumber { get; set; }
        public bool IsEnter { get; set; }
        public string LogTime { get; set; }

    }
}
