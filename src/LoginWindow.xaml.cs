using System.Windows;
using System.Windows.Input;

using CyleLio.Classes;

namespace CyleLio
{
    public partial class LoginWindow : Window
    {
        //-----------------------------------------------------------------------
        public LoginWindow()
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
        /// Loads the settings App holds from HKLM\SOFTWARE\CyleLio; a missing or bad value keeps
        /// App's default.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App hApp = (App)Application.Current;
            string ReadString(string strName, string strDefault)
            {
                // "" for a missing key, null for a missing value.
                string strValue = hApp.HKLM_GetString(@"SOFTWARE\CyleLio", strName);
                return string.IsNullOrEmpty(strValue) ? strDefault : strValue;
            }
            int ReadInt(string strName, int nDefault)
            {
                int nValue;
                return int.TryParse(ReadString(strName, ""), out nValue) ? nValue : nDefault;
            }

            App.COMServerPort       = ReadInt("COMPort", App.COMServerPort);
            App.COMServerBaudRate   = ReadInt("BaudRate", App.COMServerBaudRate);
            App.COMGateInterval     = ReadInt("GateInterval", App.COMGateInterval);
            App.SuperUser           = ReadString("SuperUser", App.SuperUser);
            ImsAPI.Host             = ReadString("ImsHost", ImsAPI.Host);
            AtlantisAPI.Host        = ReadString("PortalHost", AtlantisAPI.Host);
            if ("1" == ReadString("Debug", ""))
            {
                App.IsDebug = true;
            }

            txtID.Focus();
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (0 == txtID.Text.Length)
            {
                MessageBox.Show("아이디를 입력하세요.", null, MessageBoxButton.OK, MessageBoxImage.Information);
                txtID.Focus();
                return;
            }

            try
            {
                if (ImsAPI.Get().Login(txtID.Text, txtPassword.Password))
                {
                    this.DialogResult = true;
                }
            }
            catch (WNException ex)
            {
                // A refusal keeps the window open; DialogResult is not set.
                MessageBox.Show(ex.ErrorMessage, null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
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
