/*
 * Builds portal request URLs that carry the key as a query parameter. SearchStudent downloads the
 * search response as a string, while GetImageUrl only returns the image address for the caller to
 * fetch.
 */
using System;
using System.Net;

namespace CyleLio.Classes
{
    public class AtlantisAPI
    {
        private const string APIKey = "YOUR_API_KEY";
        public static string Host { get; set; } = "https://portal.example";

        public static string SearchStudent(string strName)
        {
            // Escaping keeps spaces, ampersands and non-ASCII characters in a name inside the
            // single student_name parameter.
            string strUrl = string.Format("{0}/atlantis_api/student/search_in_cylelio/?student_name={1}&api_key={2}", Host, Uri.EscapeDataString(strName), APIKey);
            using (var hWebClient = new WebClient())
                return hWebClient.DownloadString(strUrl);
        }

        public static string GetImageUrl(int nStudentID)
        {
            string strUrl = string.Format("{0}/atlantis_api/student/get_cylelio_image_by_student_id/?student_id={1}&api_key={2}", Host, nStudentID, APIKey);
            return strUrl;
        }
    }
}
