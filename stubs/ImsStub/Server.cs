// Stands in for the institute's IMS server (/ims_api/...) and the student portal (/atlantis_api/...),
// which can't be had here. It answers from data.json and keeps every change in memory. As the
// program reads them: values inside objects are strings, yes/no answers true or false, no record
// null, and an error is an HTTP 4xx with a JSON string body.
using System.Collections.Specialized;
using System.Net;
using System.Text.Json;
using System.Web;

namespace ImsStub;

public class Server
{
#pragma warning disable CS0649 // filled from data.json
    class Student
    {
        public int Id, Level;
        public string Name, SchoolShortName, Class, Seat, Card, SchoolAndLevel, LastEnter = "", LastLeave = "";
        public bool Sms, In, Record;
    }
#pragma warning restore CS0649

    class Fail(int code, string message) : Exception(message) { public int Code = code; }

    static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAAAAACPAi4CAAAAKklEQVR42u3MQREAAAwCIPt3tIsh9ttBANKjCAQCgUAgEAgEAoFAIPgeDKQA0MQqcE1rAAAAAElFTkSuQmCC");
    readonly HttpListener Listener = new();
    readonly JsonElement Version;
    readonly Dictionary<string, string> Operators;
    readonly List<Student> Students;
    readonly List<Dictionary<string, string>> History = new();
    readonly List<DateTime> UnknownCardReads = new();
    public List<string> SmsSent { get; } = new();

    public Server(string dataPath = null)
    {
        var data = JsonDocument.Parse(File.ReadAllText(dataPath ?? Path.Combine(AppContext.BaseDirectory, "data.json"))).RootElement;
        var options = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        Version = data.GetProperty("app_version").Clone();
        Operators = data.GetProperty("operators").Deserialize<Dictionary<string, string>>();
        Students = data.GetProperty("students").Deserialize<List<Student>>(options);
        foreach (var s in Students)
        {
            s.SchoolAndLevel = $"{s.SchoolShortName} {s.Level}학년";
            s.Record = s.Seat != "" || s.Card != "";
        }
    }

    public void Start(string prefix)
    {
        Listener.Prefixes.Add(prefix);
        Listener.Start();
        new Thread(() =>
        {
            while (Listener.IsListening)
                try { Handle(Listener.GetContext()); } catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => Listener.Close();

    void Handle(HttpListenerContext ctx)
    {
        byte[] body;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        try
        {
            object answer = Answer(ctx.Request.Url.AbsolutePath.Trim('/'), HttpUtility.ParseQueryString(ctx.Request.Url.Query));
            body = answer as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(answer, Relaxed);
            if (answer is byte[]) ctx.Response.ContentType = "image/png";
        }
        catch (Exception e)
        {
            ctx.Response.StatusCode = e is Fail f ? f.Code : 400;
            body = JsonSerializer.SerializeToUtf8Bytes(e.Message, Relaxed);
        }
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    static string Flag(bool b) => b ? "1" : "0";
    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    object Answer(string path, NameValueCollection q)
    {
        Student ById() => Students.FirstOrDefault(s => s.Id == int.Parse(q["student_id"])) ?? throw new Fail(404, "Unknown student");
        string seat = q["seat_id"] ?? "", card = q["card_number"] ?? "";

        switch (path)
        {
            case "ims_api/login":
                return Operators.TryGetValue(q["user_id"] ?? "", out var pw) && pw == q["password"] ? true : throw new Fail(401, "Wrong ID or password");
            case "ims_api/get_app_version":
                return Version;
            case "ims_api/search_seat_info":
                return Students.Where(s => s.Seat != "").Select(s => new { seat_id = s.Seat, is_enter = Flag(s.In) });
            case "ims_api/get_seat_info_by_seat_id":
                var sitter = Students.FirstOrDefault(s => s.Seat != "" && s.Seat == seat);
                return sitter == null ? new { } : new { student_id = sitter.Id.ToString(), student_name = sitter.Name, school_name_and_level = sitter.SchoolAndLevel };
            case "ims_api/get_seat_info_by_student_id":
                var r = Students.FirstOrDefault(s => s.Id == int.Parse(q["student_id"]) && s.Record);
                return r == null ? null : new { is_enter = Flag(r.In), seat_id = r.Seat, sms_send = Flag(r.Sms), card_number = r.Card, last_enter = r.LastEnter, last_leave = r.LastLeave };
            case "ims_api/get_seat_info_by_card_number":
                var holder = Students.FirstOrDefault(s => s.Card != "" && s.Card == card);
                if (holder == null)
                {
                    UnknownCardReads.Add(DateTime.Now);
                    throw new Fail(404, "Unknown card");
                }
                return new { student_id = holder.Id.ToString(), student_name = holder.Name, school_name_and_level = holder.SchoolAndLevel, is_enter = Flag(holder.In) };
            case "ims_api/set_enter_by_student_id":
                var mover = ById();
                mover.In = q["is_enter"] == "1";
                if (mover.In) mover.LastEnter = Now(); else mover.LastLeave = Now();
                History.Add(new() { ["id"] = (History.Count + 1).ToString(), ["student_id"] = mover.Id.ToString(), ["student_name"] = mover.Name,
                    ["seat_id"] = mover.Seat, ["card_number"] = mover.Card, ["is_enter"] = Flag(mover.In), ["log_time"] = Now() });
                return true;
            case "ims_api/set_seat_info_by_student_id":
                var saved = ById();
                if (Students.Any(s => s != saved && ((seat != "" && s.Seat == seat) || (card != "" && s.Card == card))))
                    return false;
                (saved.Name, saved.SchoolAndLevel, saved.Seat, saved.Card, saved.Sms, saved.Record) = (q["student_name"], q["school_name_and_level"], seat, card, q["sms_send"] == "1", true);
                return true;
            case "ims_api/get_seat_io_count":
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                var counts = new Dictionary<string, string>
                {
                    ["enter"] = Students.Count(s => s.In).ToString(),
                    ["leave"] = Students.Count(s => !s.In && s.LastEnter.StartsWith(today)).ToString(),
                    ["unreg"] = UnknownCardReads.Count(t => t.Date == DateTime.Today).ToString(),
                };
                foreach (var zone in "AB")
                    foreach (var cls in "ABC")
                        counts[$"zone_{zone}_class_{cls}".ToLower()] = Students.Count(s => s.In && s.Seat.StartsWith(zone) && s.Class == cls.ToString()).ToString();
                return counts;
            case "ims_api/send_super_user_sms":
                SmsSent.Add(q["tag_id"] ?? throw new Fail(400, "No tag_id"));
                return true;
            case "ims_api/get_history_by_student_id":
                string id = ById().Id.ToString();
                return History.Where(h => h["student_id"] == id);
            case "atlantis_api/student/search_in_cylelio":
                return new { result = Students.Where(s => s.Name.Contains(q["student_name"] ?? "")).Select(s => new { id = s.Id.ToString(), name = s.Name, school_short_name = s.SchoolShortName, level = s.Level.ToString() }) };
            case "atlantis_api/student/get_cylelio_image_by_student_id":
                ById();
                return Png;
            default:
                throw new Fail(404, "Unknown call");
        }
    }
}
