/*
 * Drives the seat-map window of a two-gate entry system. After a modal login, it loads seat states
 * and in/out counts from ImsAPI, refreshes them every 60 seconds, and starts a COM server whose
 * tag callback opens the gates. Each of the 153 seat buttons is indexed by its SeatID attached
 * property and restyled through SetSeatStatus by facing side and status. Clicking a seat,
 * searching for a student by name, and a tag scan all end in SetStudentInfo, which looks up the
 * student's seat record and switches the side panel among four layouts. The tag callback touches
 * the window only through Dispatcher.Invoke, using the delegates built in the constructor, while
 * the reload methods fetch on Task.Run and update controls after the await.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyleLio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Twelve seat styles, one per facing side and colour, are loaded once in the constructor;
        /// SetSeatStatus chooses among them.
        /// </summary>
        private System.Windows.Style WhiteBottomStyle;
        private System.Windows.Style BlueBottomStyle;
        private System.Windows.Style GrayBottomStyle;

        private System.Windows.Style WhiteLeftStyle;
        private System.Windows.Style BlueLeftStyle;
        private System.Windows.Style GrayLeftStyle;

        private System.Windows.Style WhiteRightStyle;
        private System.Windows.Style BlueRightStyle;
        private System.Windows.Style GrayRightStyle;

        private System.Windows.Style WhiteTopStyle;
        private System.Windows.Style BlueTopStyle;
        private System.Windows.Style GrayTopStyle;

        // List of seat button
        private Hashtable SeatButtonHash = new Hashtable();

        // Timer for Update io status
        public System.Windows.Threading.DispatcherTimer Timer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Started in Window_Loaded only after a successful login and stopped in Window_Closed.
        /// </summary>
        Classes.COMServer hServer = new Classes.COMServer();
        
        // Hash for super users of system
        private Hashtable hSuperUserMap = new Hashtable();

        // Show student information of selected seat button
        private Classes.Student SelectedStudent
        {
            // Set by list selection and by SetStudentInfo after a successful seat lookup;
            // ModifyStudent and the history button read it and do nothing while it is null.
            get;
            set;
        }

        /// <summary>
        /// Constructor of this class
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the seat button fields are only assigned
            // once the XAML has loaded.
            InitButtonEvent();

            // Built here so OnTagCallbackMethod has ready targets to pass to Dispatcher.Invoke.
            pfnDelegateForReloadAll = new DelegateForReloadAll( ReloadAll );
            pfnDelegateForLastEnteredStudent = new DelegateForLastEnteredStudent( OnLastEnteredStudent );

            // Get style object
            WhiteBottomStyle = FindResource("SeatWhiteBottomButtonStyle") as Style;
            // FindResource throws if a key is missing, and the as-cast yields null if a resource
            // is not a Style, so SetSeatStatus then throws for that side and status.
            BlueBottomStyle = FindResource("SeatBlueBottomButtonStyle") as Style;
            GrayBottomStyle = FindResource("SeatGrayBottomButtonStyle") as Style;

            WhiteLeftStyle = FindResource("SeatWhiteLeftButtonStyle") as Style;
            BlueLeftStyle = FindResource("SeatBlueLeftButtonStyle") as Style;
            GrayLeftStyle = FindResource("SeatGrayLeftButtonStyle") as Style;

            WhiteRightStyle = FindResource("SeatWhiteRightButtonStyle") as Style;
            BlueRightStyle = FindResource("SeatBlueRightButtonStyle") as Style;
            GrayRightStyle = FindResource("SeatGrayRightButtonStyle") as Style;

            WhiteTopStyle = FindResource("SeatWhiteTopButtonStyle") as Style;
            BlueTopStyle = FindResource("SeatBlueTopButtonStyle") as Style;
            GrayTopStyle = FindResource("SeatGrayTopButtonStyle") as Style;
        }

        /// <summary>
        /// Initialize events for seat buttons
        /// </summary>
        private void InitButtonEvent()
        {
            // Add click event for seat button
            Button[] buttonList = 
            {
                btnSeat1, btnSeat2, btnSeat3, btnSeat4, btnSeat5, btnSeat6, btnSeat7, btnSeat8, btnSeat9, btnSeat10,
                btnSeat11, btnSeat12, btnSeat13, btnSeat14, btnSeat15, btnSeat16, btnSeat17, btnSeat18, btnSeat19, btnSeat20,
                btnSeat21, btnSeat22, btnSeat23, btnSeat24, btnSeat25, btnSeat26, btnSeat27, btnSeat28, btnSeat29, btnSeat30,
                btnSeat31, btnSeat32, btnSeat33, btnSeat34, btnSeat35, btnSeat36, btnSeat37, btnSeat38, btnSeat39, btnSeat40,
                btnSeat41, btnSeat42, btnSeat43, btnSeat44, btnSeat45, btnSeat46, btnSeat47, btnSeat48, btnSeat49, btnSeat50,
                btnSeat51, btnSeat52, btnSeat53, btnSeat54, btnSeat55, btnSeat56, btnSeat57, btnSeat58, btnSeat59, btnSeat60,
                btnSeat61, btnSeat62, btnSeat63, btnSeat64, btnSeat65, btnSeat66, btnSeat67, btnSeat68, btnSeat69, btnSeat70,
                btnSeat71, btnSeat72, btnSeat73, btnSeat74, btnSeat75, btnSeat76, btnSeat77, btnSeat78, btnSeat79, btnSeat80,
                btnSeat81, btnSeat82, btnSeat83, btnSeat84, btnSeat85, btnSeat86, btnSeat87, btnSeat88, btnSeat89, btnSeat90,
                btnSeat91, btnSeat92, btnSeat93, btnSeat94, btnSeat95, btnSeat96, btnSeat97, btnSeat98, btnSeat99, btnSeat100,
                btnSeat101, btnSeat102, btnSeat103, btnSeat104, btnSeat105, btnSeat106, btnSeat107, btnSeat108, btnSeat109, btnSeat110,
                btnSeat111, btnSeat112, btnSeat113, btnSeat114, btnSeat115, btnSeat116, btnSeat117, btnSeat118, btnSeat119, btnSeat120,
                btnSeat121, btnSeat122, btnSeat123, btnSeat124, btnSeat125, btnSeat126, btnSeat127, btnSeat128, btnSeat129, btnSeat130,
                btnSeat131, btnSeat132, btnSeat133, btnSeat134, btnSeat135, btnSeat136, btnSeat137, btnSeat138, btnSeat139, btnSeat140,
                btnSeat141, btnSeat142, btnSeat143, btnSeat144, btnSeat145, btnSeat146, btnSeat147, btnSeat148, btnSeat149, btnSeat150,
                btnSeat151, btnSeat152, btnSeat153
            };
            // nIndex follows the button's position in buttonList, starting at 0, so btnSeat1 gets
            // 0 and btnSeat153 gets 152.
            int nIndex = 0;
            foreach ( Button btn in buttonList )
            {
                // Copied into a fresh local each pass so every handler captures its own index
                // rather than the shared counter's final value.
                int nLocalScope = nIndex;
                btn.Click += (
                    delegate( object sender, RoutedEventArgs args )
                    {
                        btnSeatN_Click( btn, nLocalScope );
                    } );
                nIndex++;

                // The SeatID attached property is the key that server seat records are matched
                // against; a duplicate or null SeatID makes Hashtable.Add throw and stops the
                // constructor.
                string strSeatID = (string)btn.GetValue( Classes.Exprop.SeatID );
                SeatButtonHash.Add( strSeatID, btn );
            }
        }

        /// <summary>
        /// Initialize SuperUser list
        /// </summary>
        /// <param name="strSuperUserRegString"></param>
        private void InitSuperUser( string strSuperUserRegString )
        {
            // The argument is a semicolon-separated list; for example, " A1; ;B2" yields the
            // entries "A1" and "B2", because blanks are dropped after trimming.
            string[] SuperUserArray = strSuperUserRegString.Split(';');
            // Cleared first so a repeated call replaces the set instead of adding to it.
            hSuperUserMap.Clear();

            foreach ( string SuperUser in SuperUserArray )
            {
                string strSuperUser = SuperUser.Trim();

                if ( 0 < strSuperUser.Length )
                {
                    Classes.Log.Write( string.Format( "[LoginWindow::Window_Loaded] SuperUser added. {0}", strSuperUser ) );
                    // Only the key is used, by Contains in the tag callback; a name listed twice
                    // makes Add throw.
                    hSuperUserMap.Add( strSuperUser, strSuperUser );
                }
            }
        }

        /// <summary>
        /// Event handler for seat buttons to show student panel.
        /// </summary>
        private void btnSeatN_Click( object sender, int nIndex )
        {
            Button btnSeat = sender as Button;

            // The seat record is fetched by the clicked button's SeatID, not by its index.
            string strSeatID = (string)btnSeat.GetValue( Classes.Exprop.SeatID );


            Classes.Student objStudent = null;
            JsonValue SearchResult = Classes.ImsAPI.Get().GetSeatInfoBySeatID( strSeatID );
            
            // A null or empty result means no student holds this seat, so objStudent stays null
            // and SetStudentInfo shows the empty-seat panel.
            if ( SearchResult != null && 0 < SearchResult.Count )
            {
                string strStudentID = (string)SearchResult["student_id"];
                objStudent = new Classes.Student();
                // Only ID, name and school are filled here; SetStudentInfo looks up the rest by
                // ID.
                objStudent.ID = (int)SearchResult["student_id"];
                objStudent.Name = (string)SearchResult["student_name"];
                objStudent.SchoolAndLevel = (string)SearchResult["school_name_and_level"];
            }
            else
            {
                imgProfile.ImageSource = null;
                lblName.Content = "";
                lblSchool.Content = "";
            }
            SetStudentInfo( objStudent );
        }

        /// <summary>
        /// Check the state of a seat button
        /// </summary>
        /// <param name="btnTarget"></param>
        /// <returns></returns>
        private bool IsSeatEmpty( Button btnTarget )
        {
            // Reads back the status string that SetSeatStatus stored on the button.
            string strStatus = (string)btnTarget.GetValue( Classes.Exprop.Status );

            if ( strStatus == Classes.Exprop.Empty )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check the state of a seat button
        /// </summary>
        /// <param name="btnTarget"></param>
        /// <returns></returns>
        private bool IsSeatUsing( Button btnTarget )
        {
            string strStatus = (string)btnTarget.GetValue( Classes.Exprop.Status );

            if ( strStatus == Classes.Exprop.Using )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check the state of a seat button
        /// </summary>
        /// <param name="btnTarget"></param>
        /// <returns></returns>
        private bool IsSeatUnregistered( Button btnTarget )
        {
            string strStatus = (string)btnTarget.GetValue( Classes.Exprop.Status );

            if ( strStatus == Classes.Exprop.Unregisterd )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set seat color state
        /// </summary>
        /// <param name="btnTarget"></param>
        /// <param name="strStatus"></param>
        private void SetSeatStatus( Button btnTarget, String strStatus )
        {
            // The style depends on two things, the side the seat faces (Compass) and the status,
            // for example Left plus Using gives BlueLeftStyle. Empty maps to gray, Using to blue
            // and Unregisterd to white.
            string strCompass = (string)btnTarget.GetValue( Classes.Exprop.Compass );
            Style pStyle = null;

            if ( strCompass == Classes.Exprop.Bottom )
            {
                if ( Classes.Exprop.Empty == strStatus )
                {
                    pStyle = GrayBottomStyle;
                }
                else if ( Classes.Exprop.Using == strStatus )
                {
                    pStyle = BlueBottomStyle;
                }
                else if ( Classes.Exprop.Unregisterd == strStatus )
                {
                    pStyle = WhiteBottomStyle;
                }
            }

            else if ( strCompass == Classes.Exprop.Left )
            {
                if ( Classes.Exprop.Empty == strStatus )
                {
                    pStyle = GrayLeftStyle;
                }
                else if ( Classes.Exprop.Using == strStatus )
                {
                    pStyle = BlueLeftStyle;
                }
                else if ( Classes.Exprop.Unregisterd == strStatus )
                {
                    pStyle = WhiteLeftStyle;
                }
            }

            else if ( strCompass == Classes.Exprop.Right )
            {
                if ( Classes.Exprop.Empty == strStatus )
                {
                    pStyle = GrayRightStyle;
                }
                else if ( Classes.Exprop.Using == strStatus )
                {
                    pStyle = BlueRightStyle;
                }
                else if ( Classes.Exprop.Unregisterd == strStatus )
                {
                    pStyle = WhiteRightStyle;
                }
            }

            else if ( strCompass == Classes.Exprop.Top )
            {
                if ( Classes.Exprop.Empty == strStatus )
                {
                    pStyle = GrayTopStyle;
                }
                else if ( Classes.Exprop.Using == strStatus )
                {
                    pStyle = BlueTopStyle;
                }
                else if ( Classes.Exprop.Unregisterd == strStatus )
                {
                    pStyle = WhiteTopStyle;
                }
            }

            // Any side or status outside the four sides and three states leaves pStyle null and is
            // rejected here, before the button is changed.
            if ( pStyle == null )
            {
                throw new ArgumentException( string.Format( "Invalid params: compass: {0}, status: {1}", strCompass, strStatus ) );
            }

            btnTarget.Style = pStyle;
            // Stored only after the style is applied, so the Status value always matches the look
            // of the button.
            btnTarget.SetValue( Classes.Exprop.Status, strStatus );
        }

        private void Grid_MouseDown( object sender, MouseButtonEventArgs e )
        {
            // Lets the left button drag the window by any point on the grid.
            if ( e.ChangedButton == MouseButton.Left )
            {
                DragMove();
            }
        }

        public void OnOpenLoginWindow( Object[] val )
        {

        }
    
        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            // The main window stays hidden while the modal login dialog runs; ShowDialog returns a
            // nullable bool, so only an explicit true counts as a login.
            Visibility = Visibility.Hidden;
            LoginWindow Login = new LoginWindow();
            if ( true == Login.ShowDialog() )
            {
                Visibility = Visibility.Visible;

                // Super users must be loaded before the COM server starts, because the tag
                // callback checks this map on every scan.
                InitSuperUser( App.SuperUser );

                ReloadStudentIOCount();
                ReloadAllSeatInfo();

                txtStudentName.Focus();

                // Every 60 seconds Window_Timer repeats the same two reloads done just above.
                Timer.Interval = TimeSpan.FromSeconds(60);
                Timer.Tick += new EventHandler( Window_Timer );
                Timer.Start();


                // The callback is assigned before Start, so the server has a handler from its
                // first scan.
                hServer.OnTagCallback = new Classes.COMServer.OnTagCallbackDelegate( OnTagCallbackMethod );
                hServer.IsDebug = App.IsDebug;
                hServer.Start( App.COMServerPort, App.COMServerBaudRate, App.COMGateInterval );

            }
            else
            {
                // A cancelled or failed login closes the window, so no timer or server is started.
                Close();
            }
        }

        public bool OnTagCallbackMethod( int nGateNumber, string strTagID, object objContext )
        {
            // The gate number sets the direction: gate 1 means entering and gate 2 means leaving.
            // Any other gate is logged and returns false without opening anything.
            bool bIsEnter = true;
            bool bLastInOut = false;
            int nStudentID = 0;
            bool bLastIsEnter = true;
            Classes.Student stn = null;

            // Update Enter Status
            if ( 1 == nGateNumber )
            {
                bIsEnter = true;
            }
            else if ( 2 == nGateNumber )
            {
                bIsEnter = false;
            }
            else
            {
                Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] Invalid Gate Number. (GateNumber: {0}, TagID: {1})", nGateNumber, strTagID ) );
               return false;
            }

            // Super User?
            if ( hSuperUserMap.Contains( strTagID ) )
            {
                try
                {
                    Classes.ImsAPI.Get().SendSuperUserSMS( strTagID );
                }
                catch ( Exception e )
                {
                    Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] ImsAPI::SendSuperUserSMS failed. (GateNumber: {0}, TagID: {1})", nGateNumber, strTagID ) );
                    Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] {0}", e.ToString() ) );
                    // A failed SMS returns false before the gate-opening step, so the gate stays
                    // shut.
                    return false;
                }

                Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] Super user entered. (GateNumber: {0}, TagID: {1})", nGateNumber, strTagID ) );
            }

            // Student user
            else
            {
                JsonValue SearchResult = null;
            
                // Get Student ID
                try
                {
                    SearchResult = CyleLio.Classes.ImsAPI.Get().GetSeatInfoByCardNumber( strTagID );
                    // Any failure here, including a record without student_id, is treated as an
                    // unknown card and returns false, so the gate stays shut.
                    nStudentID = (int)SearchResult["student_id"];

                    // this tag is already enter or leave?
                    try
                    {
                        // If the stored state already matches this gate's direction, the scan
                        // repeats the last pass. For example, leaving through gate 2 while
                        // is_enter is 0 gives false == false, so no new record is sent.
                        bLastIsEnter = (1 == (int)SearchResult["is_enter"]);
                        // If is_enter is missing or unreadable, the inner catch leaves bLastInOut
                        // false and the new state is recorded anyway.
                        if ( bIsEnter == bLastIsEnter )
                            bLastInOut = true;
                    }
                    catch ( Exception e )
                    {
                    }
                }
                catch ( Exception e )
                {
                    CyleLio.Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] ImsAPI::GetSeatInfoByCardNumber failed. (GateNumber: {0}, TagID: {1})", nGateNumber, strTagID ) );
                    CyleLio.Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] {0}", e.ToString() ) );
                    CyleLio.Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] I guess no cardnumber in allowed list." ) );
                    return false;
                }

                // Update IO status
                try
                {
                    // A failed status update returns false before the gate opens, so the gate
                    // never opens without a recorded pass, except on a repeated scan.
                    if ( !bLastInOut )
                        CyleLio.Classes.ImsAPI.Get().SetEnterByStudentID( nStudentID, bIsEnter, false );
                }
                catch ( Exception e )
                {
                    CyleLio.Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] ImsAPI::SetEnterByStudentID failed. (StudentID: {0}, GateNumber: {1}, TagID: {2})", nStudentID, nGateNumber, strTagID ) );
                    CyleLio.Classes.Log.Write( string.Format( "[MainWindow::OnTagCallbackMethod] {0}", e.ToString() ) );
                    return false;
                }

                // Make student object
                if ( null != SearchResult && 0 < SearchResult.Count )
                {
                    try
                    {
                        stn = new Classes.Student();
                        stn.ID = (int)SearchResult["student_id"];
                        stn.Name = (string)SearchResult["student_name"];
                        stn.SchoolAndLevel = (string)SearchResult["school_name_and_level"];
                    }
                    catch ( Exception e )
                    {
                        stn = null;
                    }
                }
            }

            // Do opening
            CyleLio.Classes.COMDataObject pDataObject = objContext as CyleLio.Classes.COMDataObject;
            // objContext is expected to be the COMDataObject the server passed in; it carries the
            // server that opens the gate in the scanned direction.
            pDataObject.COMServer.GateOpen(bIsEnter, pDataObject );
            
            // Refresh all seat info
            this.Dispatcher.Invoke( pfnDelegateForReloadAll, new Object[] { null } );
            
			// Show this student profile
            if ( null != stn )
                this.Dispatcher.Invoke( pfnDelegateForLastEnteredStudent, new Object[] { stn } );

            // Reached for both super users and students once the gate has been opened.
            return true;
        }

        private void Window_Unloaded( object sender, RoutedEventArgs e )
        {

        }

        private void Window_Closed( object sender, EventArgs e )
        {
            // Stops both refresh sources so neither the timer nor a tag scan calls into the closed
            // window.
            Timer.Stop();

            hServer.Stop();
        }

        private void Window_Timer( object sender, EventArgs e )
        {
            // Runs on the UI thread, because DispatcherTimer ticks through the window's
            // Dispatcher.
            ReloadStudentIOCount();
            ReloadAllSeatInfo();
        }

        private void txtStudentName_KeyDown( object sender, KeyEventArgs e )
        {
            // The search runs only on Return, and an input that is blank after trimming is
            // ignored.
            if ( Key.Return == e.Key )
            {
                string strStudentName = txtStudentName.Text;
                strStudentName = strStudentName.Trim();

                if ( strStudentName.Length == 0 )
                    return;

                JsonValue SearchResult = null;
                JsonValue StudentList = null;
                try
                {
                    // A failure to call, parse or find "result" shows the exception text and keeps
                    // the current list.
                    SearchResult = JsonValue.Parse( Classes.AtlantisAPI.SearchStudent( strStudentName ) );
                    StudentList =  SearchResult["result"];
                }
                catch ( Exception e1 )
                {
                    MessageBox.Show(e1.ToString()  );
                    return;
                }

                // An empty result leaves the previous list showing, because ItemsSource is
                // replaced only when there are matches.
                if ( null != StudentList && 0 < StudentList.Count )
                {
                    lstStudent.ItemsSource = null;
                    List<Classes.Student> list = new List<Classes.Student>();
                    for ( int i = 0; i < StudentList.Count; i++ )
                    {
                        int id = (int)StudentList[i]["id"];
                        string name = (string)StudentList[i]["name"];
                        string school = (string)StudentList[i]["school_short_name"];

                        int level = 0;
                        try
                        {
                            // level arrives as a string; if it is missing or not numeric, level
                            // stays 0, so the label reads school name, then 0, then the grade
                            // suffix.
                            level = int.Parse( (string)StudentList[i]["level"] );
                        }
                        catch ( Exception e2 )
                        {

                        }

                        // For example, school "X" with level "2" gives "X 2" followed by the
                        // suffix.
                        string schoolAndLevel = string.Format( "{0} {1}학년", school, level );

                        list.Add( new Classes.Student{ ID=id, Name=name, SchoolAndLevel=schoolAndLevel } );
                    }

                    lstStudent.ItemsSource = list;
                }
            }
        }

        /// <summary>
        /// Layout for a seat with no student: only the unregistered icon and the description label
        /// are visible, and no action buttons are shown.
        /// </summary>
        private void SetEmptyPanel()
        {
            imgEnter.Visibility = System.Windows.Visibility.Hidden;
            imgLeave.Visibility = System.Windows.Visibility.Hidden;
            imgUnreg.Visibility = System.Windows.Visibility.Visible;

            btnHistory.Visibility = System.Windows.Visibility.Hidden;
            btnModify.Visibility = System.Windows.Visibility.Hidden;
            btnResolveSeat.Visibility = System.Windows.Visibility.Hidden;

            lblSeatIDEnter.Visibility = System.Windows.Visibility.Hidden;
            lblSeatIDLeave.Visibility = System.Windows.Visibility.Hidden;
            lblDesc.Visibility = System.Windows.Visibility.Visible;
            lblEnterDesc.Visibility = System.Windows.Visibility.Hidden;
            lblLeaveDesc.Visibility = System.Windows.Visibility.Hidden;
            lblDesc.Content = "지정되지 않은 좌석입니다.";
            lblEnterDesc.Content = "";
            lblLeaveDesc.Content = "";

            try
            {
                // If the default image cannot be loaded, the profile picture is cleared instead.
                imgProfile.ImageSource = Classes.Util.GetDefaultImage();
            }
            catch ( Exception ex )
            {
                imgProfile.ImageSource = null;
            }

            lblName.Content = "";
            lblSchool.Content = "";
        }

        /// <summary>
        /// Layout for a student without a seat: the resolve-seat button is the only action, and
        /// both routes lead to ModifyStudent.
        /// </summary>
        private void SetUnregisterdPanel( Classes.Student objStudent )
        {
            imgEnter.Visibility = System.Windows.Visibility.Hidden;
            imgLeave.Visibility = System.Windows.Visibility.Hidden;
            imgUnreg.Visibility = System.Windows.Visibility.Visible;

            btnHistory.Visibility = System.Windows.Visibility.Hidden;
            btnModify.Visibility = System.Windows.Visibility.Hidden;
            btnResolveSeat.Visibility = System.Windows.Visibility.Visible;

            lblSeatIDEnter.Visibility = System.Windows.Visibility.Hidden;
            lblSeatIDLeave.Visibility = System.Windows.Visibility.Hidden;
            lblDesc.Visibility = System.Windows.Visibility.Visible;
            lblEnterDesc.Visibility = System.Windows.Visibility.Hidden;
            lblLeaveDesc.Visibility = System.Windows.Visibility.Hidden;
            lblDesc.Content = "좌석이 지정되지 않은 학생입니다.";
            lblEnterDesc.Content = "";
            lblLeaveDesc.Content = "";
        }

        /// <summary>
        /// Layout for a student who is in: the seat ID goes on the enter label, and both last times
        /// are shown.
        /// </summary>
        private void SetEnteredPanel(Classes.Student objStudent)
        {
            imgEnter.Visibility = System.Windows.Visibility.Visible;
            imgLeave.Visibility = System.Windows.Visibility.Hidden;
            imgUnreg.Visibility = System.Windows.Visibility.Hidden;

            btnHistory.Visibility = System.Windows.Visibility.Visible;
            btnModify.Visibility = System.Windows.Visibility.Visible;
            btnResolveSeat.Visibility = System.Windows.Visibility.Hidden;

            lblSeatIDEnter.Visibility = System.Windows.Visibility.Visible;
            lblSeatIDLeave.Visibility = System.Windows.Visibility.Hidden;
            lblDesc.Visibility = System.Windows.Visibility.Hidden;
            lblEnterDesc.Visibility = System.Windows.Visibility.Visible;
            lblLeaveDesc.Visibility = System.Windows.Visibility.Visible;
            // SeatID, LastEnter and LastLeave must already be filled by SetStudentInfo, since this
            // method only copies them.
            lblSeatIDEnter.Content = objStudent.SeatID;
            lblDesc.Content = "";
            lblEnterDesc.Content = string.Format("입실   {0}", objStudent.LastEnter);
            lblLeaveDesc.Content = string.Format("퇴실   {0}", objStudent.LastLeave);
        }

        /// <summary>
        /// Mirrors SetEnteredPanel, with the seat ID on the leave label and the leave icon shown.
        /// </summary>
        private void SetLeavedPanel(Classes.Student objStudent)
        {
            imgEnter.Visibility = System.Windows.Visibility.Hidden;
            imgLeave.Visibility = System.Windows.Visibility.Visible;
            imgUnreg.Visibility = System.Windows.Visibility.Hidden;

            btnHistory.Visibility = System.Windows.Visibility.Visible;
            btnModify.Visibility = System.Windows.Visibility.Visible;
            btnResolveSeat.Visibility = System.Windows.Visibility.Hidden;

            lblSeatIDEnter.Visibility = System.Windows.Visibility.Hidden;
            lblSeatIDLeave.Visibility = System.Windows.Visibility.Visible;
            lblDesc.Visibility = System.Windows.Visibility.Hidden;
            lblEnterDesc.Visibility = System.Windows.Visibility.Visible;
            lblLeaveDesc.Visibility = System.Windows.Visibility.Visible;
            lblSeatIDLeave.Content = objStudent.SeatID;
            lblDesc.Content = "";
            lblEnterDesc.Content = string.Format("입실   {0}", objStudent.LastEnter);
            lblLeaveDesc.Content = string.Format("퇴실   {0}", objStudent.LastLeave);
        }

        private void lstStudent_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // A cleared selection (null) leaves the panel as it is, but still resets
            // SelectedStudent.
            Classes.Student stn = lstStudent.SelectedItem as Classes.Student;
            SelectedStudent = stn;
            if ( null == stn)
                return;

            SetStudentInfo( stn );
        }
        
        private void lstStudent_PreviewMouseDown( object sender, MouseButtonEventArgs e )
        {
            // Clicking the item that is already selected does not raise SelectionChanged, so the
            // preview handler resolves the clicked item itself to reload its panel. When the
            // selection does change, both handlers run.
            ListBoxItem item = ItemsControl.ContainerFromElement( lstStudent, e.OriginalSource as DependencyObject ) as ListBoxItem;
            if ( null != item )
            { 
                try
                {
                    // If the click lands outside a generated item, the lookup fails; the exception
                    // is swallowed and nothing changes.
                    int index = lstStudent.ItemContainerGenerator.IndexFromContainer( item );
                    Classes.Student stn = lstStudent.Items[index] as Classes.Student;
                    SelectedStudent = stn;
                    SetStudentInfo( stn );
                }
                catch ( Exception ex )
                {
                }
            }
        }
        
        /// <summary>
        /// Set student information on student panel.
        /// </summary>
        /// <param name="objStudent"></param>
        private void SetStudentInfo( Classes.Student objStudent )
        {
            // if object is not defined, set empty info
            if ( null == objStudent )
            {
                // This null path serves both an unoccupied seat click and a missing profile from a
                // tag scan.
                SetEmptyPanel();
                return;
            }

            // Call image server
            string strProfileLink = CyleLio.Classes.AtlantisAPI.GetImageUrl( objStudent.ID );

            lblName.Content = objStudent.Name;
            lblSchool.Content = objStudent.SchoolAndLevel;
            try
            {
                JsonValue SearchResult = Classes.ImsAPI.Get().GetSeatInfoByStudentID( objStudent.ID );
                // A null seat record means the student has no seat, so the unregistered panel is
                // shown and SelectedStudent is not updated.
                if ( null == SearchResult )
                {
                    SetUnregisterdPanel( objStudent );
                }
                else
                {
                    // Here is_enter and sms_send are read as strings and parsed, where the seat
                    // list and tag lookups cast them to int; a non-numeric value lands in the
                    // catch below.
                    objStudent.Enter = (1 == int.Parse( (string)SearchResult["is_enter"] ));
                    objStudent.SeatID = (string)SearchResult["seat_id"];
                    objStudent.SMSSend = (1 == int.Parse( (string)SearchResult["sms_send"] ));
                    objStudent.CardNumber = (string)SearchResult["card_number"];
                    objStudent.LastEnter = (string)SearchResult["last_enter"];
                    objStudent.LastLeave = (string)SearchResult["last_leave"];

                    // A record with a blank seat_id is still treated as unregistered; otherwise
                    // is_enter chooses between the entered and left panels.
                    if ( null == objStudent.SeatID || "" == objStudent.SeatID )
                        SetUnregisterdPanel( objStudent );
                    else if ( objStudent.Enter )
                        SetEnteredPanel( objStudent );
                    else
                        SetLeavedPanel( objStudent );

                    // Only students with a seat record become the selection for modify and
                    // history.
                    SelectedStudent = objStudent;
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show( ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error );
                // Returning here skips the image load, so the previous profile picture stays
                // visible.
                return;
            }

            try
            {
                BitmapImage bi = Classes.Util.GetImageFromUrl( strProfileLink );
                // An image narrower than 10 pixels is treated as a placeholder and replaced with
                // the default image; a null result is handled the same way.
                if ( null == bi || 10 > bi.Width )
                {
                    imgProfile.ImageSource = Classes.Util.GetDefaultImage();
                }
                else
                {
                    imgProfile.ImageSource = bi;
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show( ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error );
            }
        }

        private void btnClose_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }

        bool ModifyStudent()
        {
            // Returns false without opening the dialog when nothing is selected; otherwise it
            // returns true whether or not the dialog saved.
            if ( null == SelectedStudent )
            {
                return false;
            }

            ModifyWindow modify = new ModifyWindow();

            modify.Student = SelectedStudent;

            // Counts and seats are reloaded only when the dialog returns true, so a cancel leaves
            // the map untouched.
            if ( true == modify.ShowDialog() )
            {
                ReloadStudentIOCount();
                ReloadAllSeatInfo();
            }

            return true;
        }

        private void btnModify_Click( object sender, RoutedEventArgs e )
        {
            ModifyStudent();
        }

        private void btnHistory_Click( object sender, RoutedEventArgs e )
        {
            // The history dialog works on the selected student and needs no reload afterwards.
            if ( null == SelectedStudent )
            {
                return;
            }

            HistoryWindow history = new HistoryWindow();
            history.Student = SelectedStudent;
            history.ShowDialog();
        }

        private void btnResolveSeat_Click( object sender, RoutedEventArgs e )
        {
            ModifyStudent();
        }

        /// <summary>
        /// Target of pfnDelegateForReloadAll, which OnTagCallbackMethod runs through the Dispatcher
        /// after each successful scan.
        /// </summary>
        public void ReloadAll( object objParam )
        {
            ReloadStudentIOCount();
            ReloadAllSeatInfo();
        }

        public void OnLastEnteredStudent( Classes.Student stn )
        {
            // Shows the scanned student's panel, which also makes them SelectedStudent if they
            // have a seat record.
            if ( null != stn )
                SetStudentInfo( stn );
        }

        private async void ReloadStudentIOCount()
        {
            // The summary object is filled in place by GetSeatIOCount on a pool thread; after the
            // await, the code is back on the UI thread.
            Classes.SeatIOSummary SeatIO = new Classes.SeatIOSummary();
            try
            {
                // Errors are swallowed, so the labels below still update from the summary object
                // as it stands.
                await Task.Run( () => { return Classes.ImsAPI.Get().GetSeatIOCount( SeatIO ); } );
            }
            catch ( Exception ex )
            {
            }

            // Update UI
            lblUnreg.Content = SeatIO.Unreg.ToString();
            lblEnter.Content = SeatIO.Enter.ToString();
            lblLeave.Content = SeatIO.Leave.ToString();
            
            lblZoneAClassA.Content = SeatIO.ZoneAClassA.ToString();
            lblZoneAClassB.Content = SeatIO.ZoneAClassB.ToString();
            lblZoneAClassC.Content = SeatIO.ZoneAClassC.ToString();

            lblZoneBClassA.Content = SeatIO.ZoneBClassA.ToString();
            lblZoneBClassB.Content = SeatIO.ZoneBClassB.ToString();
            lblZoneBClassC.Content = SeatIO.ZoneBClassC.ToString();
        }
        
        private void InitSeatButtonState()
        {
            // Every seat is reset to white first, so seats missing from the latest search stay
            // white instead of keeping an old colour.
            foreach ( Button btn in SeatButtonHash.Values )
            {
                this.SetSeatStatus( btn, Classes.Exprop.Unregisterd );
            }
        }

        private Button GetSeatButtonBySeatID( string strSeatID )
        {
            try
            {
                // The Hashtable indexer returns null for an unknown ID, and a null ID throws and
                // is caught, so callers get null in both cases.
                return SeatButtonHash[strSeatID] as Button;
            }
            catch ( Exception ex )
            {
                return null;
            }
        }

        private async void ReloadAllSeatInfo()
        {
            try
            {
                // Only the fetch runs on a pool thread; if it throws, the reset below is skipped
                // and the seats keep their previous colours.
                JsonValue SearchResult = await Task.Run( () => { return Classes.ImsAPI.Get().SearchSeatInfo(); } );
                
                InitSeatButtonState();

                int nIndex = 0;
                // Each seat record becomes blue when is_enter is 1 and gray otherwise; an ID with
                // no matching button is skipped.
                while ( nIndex < SearchResult.Count )
                {
                    JsonValue Seat = SearchResult[nIndex];

                    string strSeatID = (string)Seat["seat_id"];
                    bool bIsEnter = (1 == (int)Seat["is_enter"]);

                    Button btn = this.GetSeatButtonBySeatID( strSeatID );
                    if ( null != btn )
                    {
                        if ( bIsEnter )
                        {
                            this.SetSeatStatus( btn, Classes.Exprop.Using );
                        }
                        else
                        {
                            this.SetSeatStatus( btn, Classes.Exprop.Empty );
                        }
                    }

                    // A bad record throws out of the loop, leaving seats before it updated and the
                    // rest white.
                    nIndex++;
                }
            }
            catch ( Exception ex )
            {
            }
        }
    }
}
