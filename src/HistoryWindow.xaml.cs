using System.Collections.Generic;
using System.Json;
using System.Windows;
using System.Windows.Input;

using CyleLio.Classes;

namespace CyleLio
{
    public partial class HistoryWindow : Window
    {
        //-----------------------------------------------------------------------
        public Student Student { set; get; }
        public HistoryWindow()
        {
            InitializeComponent();

            // No title bar, so Escape closes the window from any focused control.
            this.PreviewKeyDown += new KeyEventHandler((s, e) =>
            {
                if (Key.Escape == e.Key)
                {
                    this.Close();
                }
            });
        }
        /// <summary>
        /// Lists the student's entries and exits in the order the server sends them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblName.Content = Student.Name;

            try
            {
                JsonValue SearchResult = ImsAPI.Get().GetHistoryByStudentID(Student.ID);
                List<HistoryItem> list = new List<HistoryItem>();

                // Every value arrives as a JSON string, hence the casts through string.
                for (int nIndex = 0; nIndex < SearchResult.Count; nIndex++)
                {
                    JsonValue x = SearchResult[nIndex];
                    list.Add(new HistoryItem()
                    {
                        ID          = (int)x["id"],
                        StudentID   = (int)x["student_id"],
                        StudentName = (string)x["student_name"],
                        SeatID      = (string)x["seat_id"],
                        CardNumber  = (string)x["card_number"],
                        IsEnter     = (1 == int.Parse((string)x["is_enter"])),
                        LogTime     = (string)x["log_time"]
                    });
                }

                lstHistory.ItemsSource = list;
            }
            catch (WNException ex)
            {
                MessageBox.Show(ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        // No border, so a left-button drag on the background moves the window.
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MouseButton.Left == e.ChangedButton)
            {
                this.DragMove();
            }
        }
    }
}
