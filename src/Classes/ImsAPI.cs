using System;
using System.IO;
using System.Json;
using System.Net;

namespace CyleLio.Classes
{
    /// <summary>
    /// Client of the institute's IMS server. Every call is a GET of {Host}/ims_api/call/?query whose
    /// answer is JSON: values inside objects come as strings, yes/no answers as true or false, and a
    /// missing record as null. An error is an HTTP 4xx whose body is a JSON string.
    /// </summary>
    public class ImsAPI
    {
        public static string Host { get; set; } = "https://ims.example";

        private static readonly ImsAPI Instance = new ImsAPI();

        public static ImsAPI Get()
        {
            return Instance;
        }

        /// <summary>
        /// Any failure, in the request, the parse or the reading of the answer, is thrown as
        /// WNException: the error body and HTTP status when the server sent one, else the message
        /// and 0.
        /// </summary>
        private T Call<T>(string strCall, string strQuery, Func<JsonValue, T> fnRead)
        {
            string strUrl = string.Format("{0}/ims_api/{1}/?{2}", Host, strCall, strQuery);
            try
            {
                var hWebClient = new WebClient();
                return fnRead(JsonValue.Parse(hWebClient.DownloadString(strUrl)));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                var hResponse = (HttpWebResponse)ex.Response;
                using (var hReader = new StreamReader(hResponse.GetResponseStream()))
                {
                    throw new WNException(hReader.ReadToEnd(), (int)hResponse.StatusCode, ex);
                }
            }
            catch (Exception ex)
            {
                throw new WNException(ex.Message, 0, ex);
            }
        }

        private static string Escape(string strValue)
        {
            return Uri.EscapeDataString(strValue ?? "");
        }

        private static string Flag(bool bValue)
        {
            return bValue ? "1" : "0";
        }

        public bool Login(string strID, string strPassword)
        {
            return Call("login", string.Format("user_id={0}&password={1}", Escape(strID), Escape(strPassword)), json => (bool)json);
        }

        public JsonValue GetAppVersion()
        {
            return Call("get_app_version", "", json => json);
        }

        public JsonValue SearchSeatInfo()
        {
            return Call("search_seat_info", "", json => json);
        }

        public JsonValue GetSeatInfoBySeatID(string strSeatID)
        {
            return Call("get_seat_info_by_seat_id", "seat_id=" + Escape(strSeatID), json => json);
        }

        /// <summary>
        /// Null when the IMS has no record of the student.
        /// </summary>
        public JsonValue GetSeatInfoByStudentID(int nStudentID)
        {
            return Call("get_seat_info_by_student_id", "student_id=" + nStudentID, json => json);
        }

        public JsonValue GetSeatInfoByCardNumber(string strCardNumber)
        {
            return Call("get_seat_info_by_card_number", "card_number=" + Escape(strCardNumber), json => json);
        }

        public bool SetEnterByStudentID(int nStudentID, bool bIsEnter, bool bIsForced)
        {
            return Call("set_enter_by_student_id", string.Format("student_id={0}&is_enter={1}&is_forced={2}", nStudentID, Flag(bIsEnter), Flag(bIsForced)), json => (bool)json);
        }

        /// <summary>
        /// False when the IMS refuses the change: the seat or the card is held by another student.
        /// </summary>
        public bool SetSeatInfoByStudentID(int nStudentID, string strName, string strSchoolAndLevel, string strCardNumber, string strSeatID, bool bSMSSend)
        {
            string strQuery = string.Format("student_id={0}&student_name={1}&school_name_and_level={2}&card_number={3}&seat_id={4}&sms_send={5}",
                nStudentID, Escape(strName), Escape(strSchoolAndLevel), Escape(strCardNumber), Escape(strSeatID), Flag(bSMSSend));
            return Call("set_seat_info_by_student_id", strQuery, json => (bool)json);
        }

        public bool GetSeatIOCount(SeatIOSummary Summary)
        {
            return Call("get_seat_io_count", "", json =>
            {
                Summary.Enter = (int)json["enter"];
                Summary.Leave = (int)json["leave"];
                Summary.Unreg = (int)json["unreg"];
                Summary.ZoneAClassA = (int)json["zone_a_class_a"];
                Summary.ZoneAClassB = (int)json["zone_a_class_b"];
                Summary.ZoneAClassC = (int)json["zone_a_class_c"];
                Summary.ZoneBClassA = (int)json["zone_b_class_a"];
                Summary.ZoneBClassB = (int)json["zone_b_class_b"];
                Summary.ZoneBClassC = (int)json["zone_b_class_c"];
                return true;
            });
        }

        public bool SendSuperUserSMS(string strTagID)
        {
            return Call("send_super_user_sms", "tag_id=" + Escape(strTagID), json => (bool)json);
        }

        public JsonValue GetHistoryByStudentID(int nStudentID)
        {
            return Call("get_history_by_student_id", "student_id=" + nStudentID, json => json);
        }
    }
}
