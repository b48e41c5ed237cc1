/*
 * Dialog for editing one student's seat ID, card number and SMS flag, and for forcing an entry or
 * exit; the caller assigns Student before showing it. Window_Loaded copies Student into the
 * controls and fetches the profile image. btnSave_Click sends the edited values through ImsAPI and
 * writes them back into Student, while the TextChanged handlers filter what can be typed. Escape
 * or Cancel closes the window without setting a dialog result, and a left-button drag on the grid
 * moves it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CyleLio.Classes;
using System.Text.RegularExpressions;

namespace CyleLio
{
    public partial class ModifyWindow : Window
    {
        //-----------------------------------------------------------------------
        public Student Student { set; get; }
        public ModifyWindow()
        {
            InitializeComponent();

            this.PreviewKeyDown += new KeyEventHandler((s, e) =>
            {
                if (Key.Escape == e.Key)
                {
                    this.Close();
                }
            });
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The box is checked by default so it stays on when no Student was assigned.
            chkSMSSend.IsChecked = true;

            if (false == Object.ReferenceEquals(Student, null))
            {
                lblName.Content = Student.Name;
                lblSchool.Content = Student.SchoolAndLevel;
                txtSeatID.Text = Student.SeatID;
                txtCardNumber.Text = Student.CardNumber;
                chkSMSSend.IsChecked = Student.SMSSend;

                try
                {
                    var img = Util.GetImageFromUrl(AtlantisAPI.GetImageUrl(Student.ID));
                    // A missing image, or one narrower than 10 units, is replaced by the default
                    // image; any exception leaves the image from the XAML as it was.
                    if ((true == Object.ReferenceEquals(img, null)) || (10.0 > img.Width))
                    {
                        img = Util.GetDefaultImage();
                    }

                    if (false == Object.ReferenceEquals(img, null))
                    {
                        imgProfile.ImageSource = img;
                    }
                }
                catch (Exception) {}
            }
        }
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The seat ID is uppercased before sending, so a seat typed as a12 is saved as
                // A12.
                txtSeatID.Text = txtSeatID.Text.ToUpper();
                // Student is updated only when the call returns true, yet DialogResult is still
                // set below when it returns false; only an exception keeps the dialog open. The
                // bool casts throw if IsChecked is null, which ends in the same error box.
                if( ImsAPI.Get().SetSeatInfoByStudentID(
                    Student.ID,
                    Student.Name,
                    Student.SchoolAndLevel,
                    txtCardNumber.Text,
                    txtSeatID.Text,
                    (bool)chkSMSSend.IsChecked))
                {
                    Student.CardNumber  = txtCardNumber.Text;
                    Student.SeatID      = txtSeatID.Text;
                    Student.SMSSend     = (bool)chkSMSSend.IsChecked;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            this.DialogResult = true;
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Only the left button starts DragMove, which WPF requires to be pressed when it is
        /// called.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MouseButton.Left == e.ChangedButton)
            {
                this.DragMove();
            }
        }
        private void btnClearSeatID_Click(object sender, RoutedEventArgs e)
        {
            txtSeatID.Text = "";
            txtSeatID.Focus();
        }

        private void btnClearCardNumber_Click(object sender, RoutedEventArgs e)
        {
            txtCardNumber.Text = "";
            txtCardNumber.Focus();
        }

        /// <summary>
        /// Strips everything except A, B, a, b and digits, so a-12c becomes a12. Setting Text
        /// inside the handler raises TextChanged again, and that pass finds nothing left to remove.
        /// </summary>
        private void txtSeatID_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox).Text = Regex.Replace((sender as TextBox).Text, "[^A-Ba-b0-9]+", "");
        }

        /// <summary>
        /// Keeps digits only; for example, 12-34 becomes 1234.
        /// </summary>
        private void txtCardNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            (sender as TextBox).Text = Regex.Replace((sender as TextBox).Text, "[^0-9]+", "");
        }

        /// <summary>
        /// The clear buttons show only while the pointer is over their grid.
        /// </summary>
        private void SeatGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            this.btnClearSeatID.Visibility = Visibility.Visible;
        }

        private void SeatGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.btnClearSeatID.Visibility = Visibility.Hidden;
        }

        private void CardGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            this.btnClearCardNumber.Visibility = Visibility.Visible;
        }

        private void CardGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.btnClearCardNumber.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Proceeds only on Yes. Failures other than WNException are not caught here and propagate
        /// out of the click handler.
        /// </summary>
        private void btnForceEnter_Click(object sender, RoutedEventArgs e)
        {
            if(MessageBoxResult.Yes != MessageBox.Show("강제로 입실합니다.\n통계에 영향을 미칠 수 있습니다. 계속하시겠습니까?", "", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            try
            {
                Log.Write(string.Format("[ModifyWindow] Force enter begin. (ID: {0}, Name: {1})", Student.ID, Student.Name));
                // true requests entry; btnForceLeave_Click passes false with the same third
                // argument.
                ImsAPI.Get().SetEnterByStudentID(Student.ID, true, true);
                Log.Write(string.Format("[ModifyWindow] Force enter Ok. (ID: {0}, Name: {1})", Student.ID, Student.Name));
            }
            catch (WNException ex)
            {
                MessageBox.Show(ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnForceLeave_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxResult.Yes != MessageBox.Show("강제로 퇴실합니다.\n통계에 영향을 미칠 수 있습니다. 계속하시겠습니까?", "", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            try
            {
                Log.Write(string.Format("[ModifyWindow] Force leave begin. (ID: {0}, Name: {1})", Student.ID, Student.Name));
                ImsAPI.Get().SetEnterByStudentID(Student.ID, false, true);
                Log.Write(string.Format("[ModifyWindow] Force leave Ok. (ID: {0}, Name: {1})", Student.ID, Student.Name));
            }
            catch (WNException ex)
            {
                MessageBox.Show(ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
