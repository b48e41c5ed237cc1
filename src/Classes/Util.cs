/*
 * Helpers that load WPF BitmapImages: one downloads image bytes from a URL, and one loads a
 * packaged default image once and caches it in a static field. Both log or swallow errors and
 * return null on failure. An exception type keeps a quote-trimmed message, a code and an optional
 * inner exception for display.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Windows.Media.Imaging;

namespace CyleLio.Classes
{
    public class Util
    {
        /// <summary>
        /// Shared cache for GetDefaultImage; it is set only after a successful load.
        /// </summary>
        static BitmapImage Image = null;

        /// <summary>
        /// Downloads the whole image into memory, then decodes it from a MemoryStream; any download
        /// or decode error is logged and gives null.
        /// </summary>
        public static BitmapImage GetImageFromUrl(string strImageUrl)
        {
            try
            {
                byte[] bData;
                using (WebClient wc = new WebClient())
                    bData = wc.DownloadData(strImageUrl);

                BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();

                using (MemoryStream memoryStream = new MemoryStream(bData))
                {
                    memoryStream.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad decodes during EndInit, so the image stays usable after the using
                    // block disposes memoryStream.
                    bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = null;
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.EndInit();

                    return bitmapImage;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[Util::GetImageFromUrl] Failed to download image. {0}", ex.ToString()));
                return null;
            }
        }

        /// <summary>
        /// Returns the cached image when present; otherwise loads it from the application's pack
        /// resource and caches it.
        /// </summary>
        public static BitmapImage GetDefaultImage()
        {
            if (null != Image)
                return Image;

            try
            {
                BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/Images/default_user_image.png"));
                if (null != image)
                {
                    Image = image;
                    return image;
                }
            }
            catch (Exception)
            {
                // A failed load is not cached, so the next call tries again.
                return null;
            }

            return null;
        }
    }

    public class WNException : Exception
    {
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
        public Exception ParentException { get; set; }

        /// <summary>
        /// Trims strMsg to the text between its first and last double quotes, as TCPServerException
        /// does, and keeps eParent for ToString.
        /// </summary>
        public WNException(string strMsg, int nCode, Exception eParent = null)
        {
            string strPattern = "(\")(.*)(\")";
            Match match = Regex.Match(strMsg, strPattern);
            if (match.Success && 4 == match.Groups.Count)
            {
                strMsg = match.Groups[2].Value;
            }

            ErrorMessage = strMsg;
            ErrorCode = nCode;
            ParentException = eParent;
        }

        /// <summary>
        /// Adds the parent exception's text between dashed separator lines when one was given.
        /// </summary>
        public override string ToString()
        {
            string strString = "";
            strString = string.Format("Code: {0}\nMessage: {1}", ErrorCode, ErrorMessage);

            if (null != ParentException)
            {
                strString = string.Format("{0}\n----------------------------------------------------\n* Parent Exception *\n{1}\n----------------------------------------------------\n", strString, ParentException.ToString());
            }

            return strString;
        }
    }
}
