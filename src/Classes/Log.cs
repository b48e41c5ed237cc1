/*
 * Appends timestamped lines to a per-day text file under the user's local application data folder,
 * and creates that folder when it is missing.
 */
namespace CyleLio.Classes
{
    using System;
    using System.IO;

    public class Log
    {
        /// <summary>
        /// Resolves to LocalApplicationData\CyleLio\Logs for the current user.
        /// </summary>
        public static string GetLogPath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var company = "CyleLio";
            var folder = "Logs";

            return Path.Combine(path, company, folder);
        }

        public static void Write(string strMsg)
        {
            var currentTime = DateTime.Now;
            var fileName = currentTime.ToString("yyyy-MM-dd");
            // The file name is the local date in yyyy-MM-dd form, so each day gets its own file
            // and later writes on the same day append to it.
            var logPath = String.Format("{0}\\{1}.txt", GetLogPath(), fileName);
            var dir = Path.GetDirectoryName(logPath);
            DirectoryInfo di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();
                // Rebuilt so that the Exists check below reflects the folder just created.
                di = new DirectoryInfo(dir);
            }

            if( di.Exists == true)
            {
                StreamWriter sw = File.AppendText(logPath);
                var strLog = string.Format("{0}: {1}", currentTime.ToString("HH:mm:ss"), strMsg);
                sw.WriteLine(strLog);
                sw.Close();
            }
        }
    }
}
