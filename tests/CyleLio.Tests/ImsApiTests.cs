/*
 * Each test drives the shared ImsAPI instance and AtlantisAPI against an ImsStub.Server, calling
 * and reading both as the program does, and checks both the answers and the WNException that
 * failures become. The constructor points both static Hosts at one new loopback prefix and starts
 * the stub, and Dispose stops it, so moves, saved seats, unknown card reads and sent SMS last only
 * for one test. Host is static and ImsAPI.Get returns one object, so these tests depend on the
 * assembly's setting that runs tests one at a time. Several answers come as JSON strings yet are
 * read through int casts, and the tests show that this works.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CyleLio.Classes;
using Xunit;

namespace CyleLio.Tests
{
    /// <summary>
    /// The jobs that run through ImsAPI and AtlantisAPI, called and read as the program does. Each test
    /// gets a fresh stand-in (stubs/ImsStub, data from its data.json) on a free loopback port.
    /// </summary>
    public class ImsApiTests : IDisposable
    {
        /// <summary>
        /// No path is given, so the stub reads data.json from the test's output folder and starts
        /// again from the file's data.
        /// </summary>
        readonly ImsStub.Server Stub = new ImsStub.Server();
        /// <summary>
        /// The same instance serves every test; only ImsAPI.Host decides where it calls.
        /// </summary>
        readonly ImsAPI Ims = ImsAPI.Get();

        public ImsApiTests()
        {
            // One prefix serves both clients because the stub answers /ims_api/ and /atlantis_api/
            // on one listener. ImsAPI adds its own "/ims_api/", so Host has no trailing slash,
            // while an HttpListener prefix must end in "/".
            ImsAPI.Host = AtlantisAPI.Host = FreePrefix();
            Stub.Start(ImsAPI.Host + "/");
        }

        /// <summary>
        /// Closing the listener ends the stub's request loop and frees the port.
        /// </summary>
        public void Dispose() => Stub.Stop();

        static string FreePrefix()
        {
            // Binding port 0 lets the OS choose a free port, which is read back and released so
            // the stub's HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + nPort;
        }

        [Fact]
        public void J1_AppVersionGivesTheServerVersionAndSetupPath()
        {
            JsonValue json = Ims.GetAppVersion();
            Assert.Equal(5, (int)json["version"]);
            Assert.Equal("/CyleLioSetup.exe", (string)json["setup"]);
        }

        [Fact]
        public void J2_LoginTakesAKnownPairAndRefusesAWrongPassword()
        {
            // A right pair answers the bare JSON true. A wrong password answers HTTP 401 rather
            // than false, and ImsAPI throws that as a WNException carrying the status.
            Assert.True(Ims.Login("admin", "admin1234"));
            var ex = Assert.Throws<WNException>(() => Ims.Login("admin", "admin12345"));
            Assert.Equal(401, ex.ErrorCode);
            Assert.Equal("Wrong ID or password", ex.ErrorMessage);
        }

        [Fact]
        public void J3_SeatListShowsEachTakenSeatAndWhetherItsStudentIsIn()
        {
            // Only 1001 is marked in. Seats come from students whose seat is not "", so 1004 and
            // 1005, which have no seat, are not listed.
            Ims.SetEnterByStudentID(1001, true, false);
            var seats = new Dictionary<string, bool>();
            JsonValue list = Ims.SearchSeatInfo();
            for (int i = 0; i < list.Count; i++)
                seats[(string)list[i]["seat_id"]] = 1 == (int)list[i]["is_enter"];
            Assert.Equal(new Dictionary<string, bool> { ["A1"] = true, ["A2"] = false, ["B1"] = false }, seats);
        }

        [Fact]
        public void J4_CountsFollowMovesAndUnknownCards()
        {
            // Worked counts: Enter is 2 (1001 and 1003 are in). Leave is 1 (1002 is out but
            // entered today). Unreg is 1 (the one unknown card below). ZoneAClassA is 1 (1001 at
            // A1) and ZoneBClassC is 1 (1003 at B1). 1002 is out, so it is counted in no zone.
            Ims.SetEnterByStudentID(1001, true, false);   // A1, class A
            Ims.SetEnterByStudentID(1003, true, false);   // B1, class C
            Ims.SetEnterByStudentID(1002, true, false);   // A2, in and out again
            Ims.SetEnterByStudentID(1002, false, false);
            // The stub logs the time of a failed card lookup before it answers 404, and that log
            // is what Unreg counts.
            Assert.Throws<WNException>(() => Ims.GetSeatInfoByCardNumber("9999999999"));

            var io = new SeatIOSummary();
            Assert.True(Ims.GetSeatIOCount(io));
            Assert.Equal(new[] { 2, 1, 1, 1, 0, 0, 0, 0, 1 },
                new[] { io.Enter, io.Leave, io.Unreg, io.ZoneAClassA, io.ZoneAClassB, io.ZoneAClassC, io.ZoneBClassA, io.ZoneBClassB, io.ZoneBClassC });
        }

        [Fact]
        public void J5_SeatLookupGivesTheSitterAndTheStudentRecord()
        {
            Ims.SetEnterByStudentID(1001, true, false);
            JsonValue seat = Ims.GetSeatInfoBySeatID("A1");
            Assert.Equal("1001", (string)seat["student_id"]);
            // student_id is the string "1001", and it reads the same through a string cast and an
            // int cast.
            Assert.Equal(1001, (int)seat["student_id"]);
            Assert.Equal("김민준", (string)seat["student_name"]);
            Assert.Equal("한빛고 1학년", (string)seat["school_name_and_level"]);
            // An empty seat answers {} rather than null, so the caller sees Count 0.
            Assert.Equal(0, Ims.GetSeatInfoBySeatID("A9").Count);

            JsonValue rec = Ims.GetSeatInfoByStudentID(1001);
            Assert.Equal(1, int.Parse((string)rec["is_enter"]));
            Assert.Equal(1, int.Parse((string)rec["sms_send"]));
            Assert.Equal("A1", (string)rec["seat_id"]);
            Assert.Equal("1000000001", (string)rec["card_number"]);
            // The move above stamps last_enter with the current time as yyyy-MM-dd HH:mm:ss, so
            // only the date is compared. last_leave stays "" because this student never left.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)rec["last_enter"]);
            Assert.Equal("", (string)rec["last_leave"]);

            // A student without a seat, and one the IMS has no record of.
            Assert.Equal("", (string)Ims.GetSeatInfoByStudentID(1004)["seat_id"]);
            // 1005 has neither a seat nor a card in the data, so the stub keeps no record for it
            // and answers JSON null.
            Assert.Null(Ims.GetSeatInfoByStudentID(1005));
        }

        [Fact]
        public async Task J6_NameSearchListsMatchesWhoseImageDownloads()
        {
            // SearchStudent returns the body as text. The stub matches names that contain the
            // given text, so "김" finds two students, in data order with 1001 first.
            JsonValue list = JsonValue.Parse(AtlantisAPI.SearchStudent("김"))["result"];
            Assert.Equal(2, list.Count);
            Assert.Equal(1001, (int)list[0]["id"]);
            Assert.Equal("김민준", (string)list[0]["name"]);
            Assert.Equal("한빛고", (string)list[0]["school_short_name"]);
            Assert.Equal(1, int.Parse((string)list[0]["level"]));

            // Any known student gets the same fixed image, so only the PNG signature is checked.
            byte[] image = await new System.Net.Http.HttpClient().GetByteArrayAsync(AtlantisAPI.GetImageUrl((int)list[0]["id"]));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4));
        }

        [Fact]
        public void J7_SaveStoresSeatCardAndSmsButRefusesATakenSeatOrCard()
        {
            // Saving creates the record for 1005, so a lookup by its ID no longer answers null.
            Assert.True(Ims.SetSeatInfoByStudentID(1005, "김하은", "한빛고 1학년", "1000000005", "B7", false));
            JsonValue rec = Ims.GetSeatInfoByStudentID(1005);
            Assert.Equal("B7", (string)rec["seat_id"]);
            Assert.Equal("1000000005", (string)rec["card_number"]);
            Assert.Equal(0, int.Parse((string)rec["sms_send"]));
            Assert.Equal(1005, (int)Ims.GetSeatInfoBySeatID("B7")["student_id"]);

            // The first save is refused because seat A1 is 1001's. The second is refused because
            // card 1000000001 is 1001's, even though A5 is free. A refusal answers false, not an
            // error, and changes nothing.
            Assert.False(Ims.SetSeatInfoByStudentID(1004, "최민서", "새솔고 2학년", "1000000004", "A1", true));
            Assert.False(Ims.SetSeatInfoByStudentID(1004, "최민서", "새솔고 2학년", "1000000001", "A5", true));
            Assert.Equal("", (string)Ims.GetSeatInfoByStudentID(1004)["seat_id"]);
        }

        [Fact]
        public void J8_ForcedEntryThenExitAreRecorded()
        {
            // The stub ignores is_forced, so forced moves are recorded like any other.
            Assert.True(Ims.SetEnterByStudentID(1002, true, true));
            Assert.Equal(1, int.Parse((string)Ims.GetSeatInfoByStudentID(1002)["is_enter"]));
            Assert.True(Ims.SetEnterByStudentID(1002, false, true));
            JsonValue rec = Ims.GetSeatInfoByStudentID(1002);
            Assert.Equal(0, int.Parse((string)rec["is_enter"]));
            Assert.NotEqual("", (string)rec["last_leave"]);

            // An unknown ID answers 404 with "Unknown student".
            var ex = Assert.Throws<WNException>(() => Ims.SetEnterByStudentID(4242, true, true));
            Assert.Equal("Unknown student", ex.ErrorMessage);
        }

        [Fact]
        public void J9_HistoryListsTheStudentsMovesInOrder()
        {
            // History ids number every move of every student, so 1003's entries get ids 1 and 3:
            // increasing, but not consecutive.
            Ims.SetEnterByStudentID(1003, true, false);
            Ims.SetEnterByStudentID(1001, true, false);
            Ims.SetEnterByStudentID(1003, false, false);

            JsonValue list = Ims.GetHistoryByStudentID(1003);
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { 1, 0 }, new[] { int.Parse((string)list[0]["is_enter"]), int.Parse((string)list[1]["is_enter"]) });
            Assert.True((int)list[0]["id"] < (int)list[1]["id"]);
            Assert.Equal(1003, (int)list[1]["student_id"]);
            Assert.Equal("박지훈", (string)list[1]["student_name"]);
            Assert.Equal("B1", (string)list[1]["seat_id"]);
            Assert.Equal("1000000003", (string)list[1]["card_number"]);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)list[1]["log_time"]);
        }

        [Fact]
        public void J10_CardLookupThenMoveAndAnUnknownCardIsRefused()
        {
            JsonValue card = Ims.GetSeatInfoByCardNumber("1000000003");
            int nStudentID = (int)card["student_id"];
            Assert.Equal(1003, nStudentID);
            Assert.Equal("박지훈", (string)card["student_name"]);
            Assert.Equal("새솔고 3학년", (string)card["school_name_and_level"]);
            // is_enter is "0" here because no move has been made yet in this test.
            Assert.Equal(0, (int)card["is_enter"]);

            Assert.True(Ims.SetEnterByStudentID(nStudentID, true, false));
            Assert.Equal(1, (int)Ims.GetSeatInfoByCardNumber("1000000003")["is_enter"]);

            var ex = Assert.Throws<WNException>(() => Ims.GetSeatInfoByCardNumber("0000000000"));
            Assert.Equal(404, ex.ErrorCode);
        }

        [Fact]
        public void J11_SuperUserSmsIsSent()
        {
            // The stub only records the tag in SmsSent, which the test reads back.
            Assert.True(Ims.SendSuperUserSMS("7777777777"));
            Assert.Equal(new[] { "7777777777" }, Stub.SmsSent);
        }

        [Fact]
        public void WNExceptionTakesTheQuotedTextOfAnErrorBody()
        {
            // The body is the JSON string "Unknown card" with its quotes, and ErrorMessage holds
            // it without them. Text that is not quoted JSON, such as a connection failure's
            // message, is kept as it is.
            var ex = Assert.Throws<WNException>(() => Ims.GetSeatInfoByCardNumber("0000000000"));
            Assert.Equal("Unknown card", ex.ErrorMessage);
            Assert.StartsWith("Code: 404\nMessage: Unknown card\n", ex.ToString());

            Assert.Equal("Connection refused", new WNException("Connection refused", 0).ErrorMessage);
        }

        [Fact]
        public void AnAnswerThatCannotBeReadOrNoServerIsAWNExceptionWithCode0()
        {
            // A bare listener answers each request with status 200 and one fixed body, so any
            // failure has to come from reading the answer.
            var web = new HttpListener();
            web.Prefixes.Add(FreePrefix() + "/");
            web.Start();
            // Only ImsAPI is redirected, and the trailing slash is trimmed because ImsAPI adds its
            // own. The stub still runs and Dispose stops it.
            ImsAPI.Host = web.Prefixes.First().TrimEnd('/');
            // Each call serves exactly one request, so it must be made before every call to
            // ImsAPI.
            void AnswerNext(string strBody) => web.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.OutputStream.Write(Encoding.ASCII.GetBytes(strBody));
                t.Result.Response.Close();
            });
            // HTML fails JsonValue.Parse. "{}" parses but has no "enter", so GetSeatIOCount's read
            // throws. Both failures come out as code 0.
            AnswerNext("<html></html>");
            Assert.Equal(0, Assert.Throws<WNException>(() => Ims.GetAppVersion()).ErrorCode);
            AnswerNext("{}");
            Assert.Equal(0, Assert.Throws<WNException>(() => Ims.GetSeatIOCount(new SeatIOSummary())).ErrorCode);

            web.Close();
            // With the listener closed the connection is refused. That gives a WebException with
            // no response, which also becomes code 0.
            Assert.Equal(0, Assert.Throws<WNException>(() => Ims.Login("admin", "admin1234")).ErrorCode);
        }
    }
}
