/*
 * Starts the application only on a supported Windows version and only as the single running
 * instance, then checks the update server for a newer build. Application_Startup reads the Windows
 * version from the registry through GetWindowsVersion and HKLM_GetString. It then takes a named
 * system-wide mutex, which Application_Exit releases later, and finally calls UpdateApp. UpdateApp
 * compares CurrentAppVersion with the version the server reports and accepts only setup locations
 * on the update server's host. It downloads the installer through UpdateWindow into the folder
 * from GetSetupDownloadPath, then runs it silently and shuts the app down.
 */
using System;
using System.Data;
using System.Windows;
using System.Threading;
using CyleLio.Classes;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Json;

namespace CyleLio
{
    public partial class App : Application
    {
        static public int COMServerPort { get; set; } = 8;
        static public int COMServerBaudRate { get; set; } = 19200;
        static public int COMGateInterval { get; set; } = 500;
        static public string SuperUser { get; set; } = "";
        static public bool IsDebug { get; set; } = false;
        /// <summary>
        /// Build number of this app; UpdateApp offers an update only when the server reports a
        /// strictly greater number, e.g. 4 against 5.
        /// </summary>
        static public int CurrentAppVersion { get; set; } = 4;

        /// <summary>
        /// Returns an empty string when the key is missing or reading throws (including a
        /// non-string value failing the cast), and null when the key exists but has no value with
        /// that name.
        /// </summary>
        public string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Parses with the invariant culture so "6.3" reads as 6.3 on any locale; an empty, null or
        /// malformed value makes Parse throw, and the method returns 0.
        /// </summary>
        public double GetWindowsVersion()
        {
            String value = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion");
            try
            {
                return double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception excep)
            {
                return 0;
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            double version = GetWindowsVersion();
            // Continues only when the version is 6.3 or above; the 0 returned by a failed read
            // falls into the shutdown branch.
            if (6.3 <= version) { }
            else
            {
                System.Windows.MessageBox.Show("Only Windows 10 or higher is supported.", null, MessageBoxButton.OK, MessageBoxImage.Information);
                System.Windows.Application.Current.Shutdown();
                // Shutdown does not end this handler, so the return keeps the update check from
                // running.
                return;
            }

            bool IsNewInstance;
            // Asks for initial ownership of a mutex in the Global namespace, so instances in other
            // sessions on the machine are detected too; IsNewInstance is false when another
            // process already created it.
            _instanceMutex = new Mutex(true, SingleInstanceMutexName, out IsNewInstance);
            if (!IsNewInstance)
            {
                System.Windows.MessageBox.Show("Multi instance is not supported.", null, MessageBoxButton.OK, MessageBoxImage.Information);
                // Cleared because this instance never gained ownership, so Application_Exit must
                // not release it.
                _instanceMutex = null;
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // App Update (hard update option)
            UpdateApp();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Releases the ownership taken at startup so a new instance can start; it is skipped
            // when this process never owned the mutex.
            if (_instanceMutex != null)
                _instanceMutex.ReleaseMutex();
        }

        private const string SingleInstanceMutexName = "Global\\CyleLioApp_{1EA72521-A5F6-4829-B706-F2FDEB8018CF}";

        private Mutex _instanceMutex;

        /// <summary>
        /// Each failure along the way is logged and ends the method, and the app keeps running.
        /// </summary>
        private void UpdateApp()
        {
            int serverVersion = 0;
            string setupFileUrl = "";

            JsonValue json = null;
            try
            {
                // Only WNException is caught here; a null result and that exception both end the
                // check below.
                json = ImsAPI.Get().GetAppVersion();
            }
            catch (WNException excep)
            {
                Log.Write(string.Format("[App::UpdateApp] ImsAPI.Get().GetAppVersion() failed."));
                Log.Write(string.Format("[App::UpdateApp] {0}", excep.ToString()));
            }

            if (json == null)
            {
                Log.Write(string.Format("[App::UpdateApp] App update info not received."));
                return;
            }

            // Server version
            try
            {
                // A missing or non-numeric field leaves serverVersion at 0, so no update is
                // offered while CurrentAppVersion is 0 or more.
                serverVersion = (int)json["version"];
            }
            catch (Exception e1)
            {
                Log.Write(string.Format("[App::UpdateApp] No version info."));
            }

            // Setup file url
            try
            {
                setupFileUrl = (string)json["setup"];
            }
            catch (Exception e1)
            {
                Log.Write(string.Format("[App::UpdateApp] No setup url info."));
            }


            // Version mismatch shows update dialog.
            if (App.CurrentAppVersion < serverVersion)
            {
                Log.Write(string.Format("[App::UpdateApp] Version mismatch. (Curr: {0}, Srv: {1})", App.CurrentAppVersion, serverVersion));

                if (setupFileUrl.Length == 0)
                {
                    Log.Write(string.Format("[App::UpdateApp] No setup url."));
                    return;
                }

                // A relative setup path resolves against the base, e.g. "files/setup.exe" becomes
                // a path on the update host, while an absolute URL replaces the base entirely;
                // comparing scheme and host then rejects any URL that points elsewhere.
                Uri baseUrl = new Uri("https://ims.updates.example");
                Uri remoteUri = new Uri(baseUrl, setupFileUrl);
                if (Uri.Compare(baseUrl, remoteUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    Log.Write(string.Format("[App::UpdateApp] Setup url is not on the update server. ({0})", remoteUri));
                    return;
                }
                string remoteNamesetup = remoteUri.ToString();
                string localNamesetup = GetSetupDownloadPath();

                if (MessageBoxResult.OK != MessageBox.Show("업데이트가 있습니다. 다운로드 하시겠습니까?", "",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question))
                {
                    return;
                }

                // A leftover installer is removed before downloading; if it cannot be deleted, the
                // update is abandoned.
                if (File.Exists(localNamesetup) == true)
                {
                    try
                    {
                        File.Delete(localNamesetup);
                    }
                    catch (Exception e1)
                    {
                        Log.Write(string.Format("[App::UpdateApp] Cannot delete previously downloaded file."));
                        MessageBox.Show("Cannot delete previously downloaded file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // 업데이트 다이얼로그
                UpdateWindow nwnd = new UpdateWindow();
                nwnd.RemoteUrl = remoteNamesetup;
                nwnd.LocalUrl = localNamesetup;

                // ShowDialog returns true only when UpdateWindow set DialogResult after a
                // successful download; after a failed download nothing is launched.
                bool? res = nwnd.ShowDialog();
                if (true == res)
                {
                    try
                    {
                        // UseShellExecute lets the shell start the downloaded executable with
                        // /SILENT as its argument, and this app then shuts itself down.
                        ProcessStartInfo startInfo = new ProcessStartInfo(localNamesetup);
                        startInfo.RedirectStandardError = false;
                        startInfo.RedirectStandardOutput = false;
                        startInfo.UseShellExecute = true;
                        startInfo.Arguments = "/SILENT";
                        new Process() { StartInfo = startInfo }.Start();
                        this.Shutdown();
                    }
                    catch (Exception excep)
                    {
                        Log.Write(string.Format("[App::UpdateApp] Failed to launch setup.exe"));
                        Log.Write(string.Format("[App::UpdateApp] {0}", excep.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Returns setup.exe inside a CyleLio folder under the user's local application data and
        /// creates that folder if it is missing, so the download can write there; the file itself
        /// is not created.
        /// </summary>
        public static string GetSetupDownloadPath()
        {
            // %LOCALAPPDATA%\CyleLio\ 폴더로 업데이트 파일 다운로드
            string lappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string stdir = "CyleLio";
            string filename = "setup.exe";

            string localNamesetup = System.IO.Path.Combine(lappdata, stdir, filename);
            string dirName = System.IO.Path.GetDirectoryName(localNamesetup);

            DirectoryInfo dirInfo = new DirectoryInfo(dirName);
            if (dirInfo.Exists == false)
            {
                dirInfo.Create();
                dirInfo = new DirectoryInfo(dirName);     // Refresh is not working. So create object again
            }

            return localNamesetup;
        }
    }
}
