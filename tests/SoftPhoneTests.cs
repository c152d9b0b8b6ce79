using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace SoftPhone.Tests
{
    // One test for each thing the CRM page has SoftPhone do, then the rules that these rest on. The CTI
    // commands run in mode O against the CTI server stand-in.
    public class SoftPhoneTests
    {
        /// <summary>
        /// Checks CMD and RESULT_CD always, and MESSAGE only when text is given, so callers that
        /// don't care about wording pass two values; the casts to string make a missing key compare
        /// as null.
        /// </summary>
        private static void AssertMessage(JObject message, string cmd, string resultCode, string text = null)
        {
            Assert.Equal(cmd, (string)message["CMD"]);
            Assert.Equal(resultCode, (string)message["RESULT_CD"]);
            if (text != null) Assert.Equal(text, (string)message["MESSAGE"]);
        }

        // Whether SoftPhone answers a web page of that origin.
        private static bool Answers(string origin)
        {
            // Opens a socket to the loopback address on SoftPhone's port with the given Origin
            // header, and counts the origin as answered only if a LOG command brings back a
            // message.
            using (WebSocket socket = new WebSocket("ws://127.0.0.1:" + SoftPhoneRun.WEBSOCKET_PORT + "/") { Origin = origin })
            {
                ManualResetEvent answered = new ManualResetEvent(false);
                // Silences websocket-sharp's own log output so a refused handshake doesn't print
                // into the test run.
                socket.Log.Output = (data, file) => { };
                // Any message at all sets the event, not only a LOG reply.
                socket.OnMessage += (sender, e) => answered.Set();
                socket.Connect();
                socket.Send("{\"CMD\":\"LOG\",\"CONTENTS\":\"origin\"}");
                // Returns false after 3 seconds of silence, so each refused origin costs the test
                // that long.
                return answered.WaitOne(3000);
            }
        }

        [Fact]
        public void Start_LogsThatTheServerListens()
        {
            using (SoftPhoneRun run = new SoftPhoneRun("ORIGIN=http://crm.test"))
            {
                // The start line is looked up in the log whose name begins with "SoftPhone_".
                Assert.Contains("WebSocketServer Start Success!!", run.Log("SoftPhone_"));

                // Only the CRM's page and this machine are taken.
                Assert.False(Answers("http://foreign.test"));
                Assert.True(Answers("http://crm.test"));
                // For every non-loopback IPv4 address of the machine a plain TCP connect to the
                // port must be refused, showing the listener is bound to loopback only; on a
                // machine with no such address the loop checks nothing.
                foreach (IPAddress address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
                    Assert.Throws<SocketException>(() => new TcpClient(address.ToString(), SoftPhoneRun.WEBSOCKET_PORT));
            }
        }

        [Fact]
        public void InitCTI_LogsTheAgentInAndMakesItReady()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                // A full INITCTI carrying CTI_USER_ID; the repeat at the end omits it to show that
                // the field is required.
                run.Send(new { CMD = "INITCTI", CTI_USER_ID = "1001", USER_ID = "7", EXT_NO = "6001" });
                JObject init = run.Expect("INITCTI");
                AssertMessage(init, "INITCTI", "0", "성공");
                // The reply carries one status code and the next pushed message another, expected
                // as 11000 and then 12000.
                Assert.Equal("11000", (string)init["STATUS_CD"]);
                Assert.Equal("12000", (string)run.Next()["STATUS_CD"]);
                Assert.Contains("open 6001", run.CTIOutput());

                // Without CTI_USER_ID the same command gets RESULT_CD 1.
                run.Send(new { CMD = "INITCTI", USER_ID = "7", EXT_NO = "6001" });
                AssertMessage(run.Next(), "INITCTI", "1");
            }
        }

        /// <summary>
        /// LOGIN_READY picks the REASON of the NOTREADY pushed after login: 0 gives reason 1, while
        /// 3 gives 3 unchanged.
        /// </summary>
        [Theory]
        [InlineData("0", "1")]
        [InlineData("3", "3")]
        public void InitCTI_LoginReadyChoosesTheNotReadyReason(string loginReady, string reason)
        {
            using (SoftPhoneRun run = new SoftPhoneRun("LOGIN_READY=" + loginReady))
            {
                run.Send(new { CMD = "INITCTI", CTI_USER_ID = "1001", USER_ID = "7", EXT_NO = "6001" });
                JObject notReady = run.Expect("NOTREADY");
                Assert.Equal(reason, (string)notReady["REASON"]);
            }
        }

        [Fact]
        public void Dial_CallsTheNumberWithoutTheAreaCode()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                // Before Login, DIAL fails with this message rather than reaching the CTI.
                run.Send(new { CMD = "DIAL", CUST_TEL_NO = "01012345678" });
                AssertMessage(run.Next(), "DIAL", "1", "전화걸기 실패하였습니다.");

                run.Login();
                // After Login a three-digit number is refused with the number-check message.
                run.Send(new { CMD = "DIAL", CUST_TEL_NO = "123" });
                AssertMessage(run.Next(), "DIAL", "1", "전화번호 확인이 필요합니다.");

                // The eleven-digit 03112345678 comes back as the eight-digit 12345678, with its
                // leading 031 removed.
                run.Send(new { CMD = "DIAL", CUST_TEL_NO = "03112345678" });
                JObject dial = run.Next();
                AssertMessage(dial, "DIAL", "0");
                Assert.Equal("12345678", (string)dial["TEL_NO"]);
                JObject dialing = run.Next();
                Assert.Equal("DIALING", (string)dialing["CMD"]);
                Assert.Equal("2", (string)dialing["CALL_TYPE"]);
                // The DIAL reply and the DIALING push share one REC_KEY, tying both to the same
                // call.
                Assert.Equal(dial["REC_KEY"], dialing["REC_KEY"]);

                run.Far("answer");
                Assert.Equal("12345678", (string)run.Expect("ESTABLISHED")["TEL_NO"]);
            }
        }

        [Fact]
        public void Dial_TakesTheDefaultAreaCodeWhenConfigHasNone()
        {
            // An empty AREACD entry still strips 031 from the same number, so an empty value falls
            // back to a default.
            using (SoftPhoneRun run = new SoftPhoneRun("AREACD="))
            {
                run.Login();
                run.Send(new { CMD = "DIAL", CUST_TEL_NO = "03112345678" });
                Assert.Equal("12345678", (string)run.Expect("DIAL")["TEL_NO"]);
            }
        }

        [Fact]
        public void UsePrefix_PutsPrefixesOnDialedNumbersAndTakesThemOffPushedOnes()
        {
            using (SoftPhoneRun run = new SoftPhoneRun("USE_PREFIX=Y"))
            {
                run.Login();
                // AddPrefix by the number's length: 9 and 8 digits or more PREFIX1, 4, 5 and 7 PREFIX2, 6 none.
                string[,] numbers = { { "01012345678", "901012345678" }, { "21234567", "921234567" },
                                      { "5123", "85123" }, { "123456", "123456" } };
                // Each row is checked twice: the page sees the number as typed, while the makecall
                // line for extension 6001 carries the prefixed form, e.g. the four-digit 5123 goes
                // out as 85123 and the six-digit 123456 unchanged.
                for (int i = 0; i < numbers.GetLength(0); i++)
                {
                    run.Send(new { CMD = "DIAL", CUST_TEL_NO = numbers[i, 0] });
                    Assert.Equal(numbers[i, 0], (string)run.Expect("DIAL")["TEL_NO"]);
                    Assert.Equal(numbers[i, 0], (string)run.Expect("DIALING")["TEL_NO"]);
                    // The trailing space in the pattern ends the number, so a row can't match a
                    // longer number sent earlier.
                    Assert.Matches("makecall [0-9]+ 6001 " + numbers[i, 1] + " ", run.CTIOutput());
                    // Hanging up and waiting for RELEASED leaves no call open before the next
                    // row's DIAL.
                    run.Far("hangup");
                    run.Expect("RELEASED");
                }
                // On an inbound call the leading 9 is taken off, so 901011112222 reaches the page
                // as 01011112222.
                run.Far("call 901011112222 uei uui 7002");
                Assert.Equal("01011112222", (string)run.Expect("RINGING")["TEL_NO"]);
            }
        }

        [Fact]
        public void InboundCall_RingsAndIsAnswered()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                // The call line's fields map onto the push: the number to TEL_NO, the second field
                // to MESSAGE and the last to QUEUE_DN.
                run.Far("call 01011112222 7000^01011112222 uui 7002");
                JObject ringing = run.Expect("RINGING");
                Assert.Equal("1", (string)ringing["CALL_TYPE"]);
                Assert.Equal("01011112222", (string)ringing["TEL_NO"]);
                Assert.Equal("7000^01011112222", (string)ringing["MESSAGE"]);
                Assert.Equal("7002", (string)ringing["QUEUE_DN"]);
                // With "uui" in the third field no CUST_NO is pushed, while the call at the end
                // carries C100 there and a fifth field, and gets CUST_NO C100.
                Assert.Null(ringing["CUST_NO"]);

                run.Send(new { CMD = "ANSWER" });
                JObject established = run.Expect("ESTABLISHED");
                Assert.Equal("01011112222", (string)established["TEL_NO"]);
                Assert.Equal("6001", (string)established["EXT_NO"]);
                // EVT_DATE is eight digits and REC_KEY non-empty; their exact values aren't
                // checked.
                Assert.Matches("^[0-9]{8}$", (string)established["EVT_DATE"]);
                Assert.False(string.IsNullOrEmpty((string)established["REC_KEY"]));

                run.Far("call 6002 uei C100 7003 4");
                Assert.Equal("C100", (string)run.Expect("RINGING")["CUST_NO"]);
            }
        }

        [Fact]
        public void HangUp_ReleasesTheCallByEitherSide()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Answered("01011112222");
                run.Send(new { CMD = "HANGUP" });
                // An agent-side hangup gives AGENT_HANGUP 1 and the call's number, followed at
                // once by READY.
                JObject released = run.Next();
                Assert.Equal("RELEASED", (string)released["CMD"]);
                Assert.Equal("1", (string)released["AGENT_HANGUP"]);
                Assert.Equal("01011112222", (string)released["TEL_NO"]);
                Assert.Equal("READY", (string)run.Next()["CMD"]);

                run.Answered("01011113333");
                run.Far("hangup");
                // A hangup from the far side gives AGENT_HANGUP 0.
                Assert.Equal("0", (string)run.Expect("RELEASED")["AGENT_HANGUP"]);

                run.Far("call 01011114444 uei uui 7002");
                run.Expect("RINGING");
                // A call that fails while still ringing is also released with its ringing number.
                run.Far("fail");
                Assert.Equal("01011114444", (string)run.Expect("RELEASED")["TEL_NO"]);
            }
        }

        [Fact]
        public void HangUp_AcwCodeFiveLeavesTheAgentInAfterCallWork()
        {
            using (SoftPhoneRun run = new SoftPhoneRun("ACW_CODE=5"))
            {
                run.Login();
                run.Answered("01011112222");
                run.Send(new { CMD = "HANGUP" });
                run.Expect("RELEASED");
                // With ACW_CODE 5 the message after RELEASED is ACW with status 14000, where the
                // default run sends READY.
                JObject acw = run.Next();
                AssertMessage(acw, "ACW", "0");
                Assert.Equal("14000", (string)acw["STATUS_CD"]);
            }
        }

        [Fact]
        public void AgentState_ReadyAndNotReady()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                // NOTREADY with REASON 3 echoes the reason and gives status 2103; the last
                // NOTREADY, without a REASON, gets RESULT_CD 1.
                run.Send(new { CMD = "NOTREADY", REASON = "3" });
                JObject notReady = run.Next();
                AssertMessage(notReady, "NOTREADY", "0");
                Assert.Equal("3", (string)notReady["REASON"]);
                Assert.Equal("2103", (string)notReady["STATUS_CD"]);

                run.Send(new { CMD = "READY" });
                JObject ready = run.Next();
                AssertMessage(ready, "READY", "0");
                Assert.Equal("12000", (string)ready["STATUS_CD"]);

                run.Send(new { CMD = "NOTREADY" });
                AssertMessage(run.Next(), "NOTREADY", "1");
            }
        }

        [Fact]
        public void Hold_HoldsAndRetrievesTheCall()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Answered("01011112222");
                run.Send(new { CMD = "HOLD" });
                AssertMessage(run.Next(), "HELD", "0");
                run.Send(new { CMD = "UNHOLD" });
                AssertMessage(run.Next(), "UNHOLD", "0");
                // The retrieve command sent for UNHOLD carries the CTI user 1001 and extension
                // 6001 from login.
                Assert.Matches("retrievecall [0-9]+ 1001 6001", run.CTIOutput());
            }
        }

        /// <summary>
        /// Starts a consult of 6002 by either CONSULT or SINGLE_STEP_TRANSFER and waits for the
        /// first call to be reported held; callers need an answered call first.
        /// </summary>
        private static void Consult(SoftPhoneRun run, string cmd = "CONSULT")
        {
            run.Send(new { CMD = cmd, CONSULT_TYPE = "0", TEL_NO = "6002", CUST_NO = "C100", CONTENTS = "memo", RELAYNUM = "7" });
            AssertMessage(run.Expect("HELD"), "HELD", "0");
        }

        [Fact]
        public void Consult_CallsASecondPartyAndCancels()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Answered("01011112222");
                Consult(run);
                // Fields reach the CTI in this order: CTI user, own extension, TEL_NO,
                // CONSULT_TYPE, CUST_NO, an empty field, RELAYNUM and CONTENTS.
                Assert.Matches("consultationcall [0-9]+ 1001 6001 6002 0 C100  7 memo", run.CTIOutput());
                run.Far("answer");
                JObject consult = run.Expect("CONSULT");
                AssertMessage(consult, "CONSULT", "0");
                Assert.Equal("6002", (string)consult["TEL_NO"]);
                // The consult's status code is only required to be present.
                Assert.NotNull(consult["STATUS_CD"]);

                run.Send(new { CMD = "CONSULT_CANCEL" });
                // The cancel is pushed as CONSULTCANCEL, without the underscore of the command,
                // followed by UNHOLD of the first call.
                Assert.Equal("CONSULTCANCEL", (string)run.Next()["CMD"]);
                AssertMessage(run.Next(), "UNHOLD", "0");
            }
        }

        [Fact]
        public void TransferAndConference_AfterAConsult()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Answered("01011112222");
                Consult(run);
                run.Far("answer");
                run.Expect("CONSULT");
                run.Send(new { CMD = "TRANSFER" });
                JObject transfer = run.Expect("TRANSFER");
                AssertMessage(transfer, "TRANSFER", "0");
                // The transfer's REC_KEY is expected to be exactly 1002.
                Assert.Equal("1002", (string)transfer["REC_KEY"]);

                // After the transfer a second call is answered to check that a fresh consult can
                // end in CONFERENCE.
                run.Answered("01011113333");
                Consult(run);
                run.Far("answer");
                run.Expect("CONSULT");
                run.Send(new { CMD = "CONFERENCE" });
                AssertMessage(run.Expect("CONFERENCE"), "CONFERENCE", "0");
            }
        }

        [Fact]
        public void SingleStepTransfer_TransfersTheConsultWhenDelivered()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                // One whose consult fails leaves the next call ringing.
                run.Send(new { CMD = "SINGLE_STEP_TRANSFER", CONSULT_TYPE = "0", TEL_NO = "6002", CUST_NO = "C100", CONTENTS = "memo", RELAYNUM = "7" });
                // With no answered call, the consult part of the command fails with RESULT_CD 1.
                AssertMessage(run.Expect("CONSULT"), "CONSULT", "1");
                run.Answered("01011112222");
                Consult(run, "SINGLE_STEP_TRANSFER");
                // After the consult is held, the transfer follows with no Far answer being sent.
                AssertMessage(run.Expect("TRANSFER"), "TRANSFER", "0");
            }
        }

        [Fact]
        public void IVRAuth_GivesTheIVRsResult()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Send(new { CMD = "IVRAUTH", TEL_NO = "01011112222", USER_ID = "7", CONTENTS = "1234" });
                // The IVR answers once the request has reached the CTI.
                for (int i = 0; i < 50 && !run.CTIOutput().Contains("pwdconfirm"); i++) Thread.Sleep(200);
                // The pwdconfirm line carries USER_ID 7, then 1, then CONTENTS.
                Assert.Matches("pwdconfirm [0-9]+ 7 1 1234", run.CTIOutput());
                run.Far("pwd OK");
                // The text sent with "pwd" comes back as the MESSAGE.
                AssertMessage(run.Expect("IVRAUTH"), "IVRAUTH", "0", "OK");
            }
        }

        [Fact]
        public void GetWaitCount_GivesTheQueuesCounts()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                // The wait lines set each queue's count, and QUEUE01 and QUEUE02 name the queues
                // to report.
                run.Far("wait 7001 3");
                run.Far("wait 7002 500");
                run.Send(new { CMD = "GETWAITCOUNT", QUEUE01 = "7001", QUEUE02 = "7002", TESTING = "" });
                JObject count = run.Expect("GETWAITCOUNT");
                Assert.Equal("3", (string)count["QUEUE01"]);
                Assert.Equal("500", (string)count["QUEUE02"]);

                run.Send(new { CMD = "GETWAITCOUNT", QUEUE01 = "7001", QUEUE02 = "7002", TESTING = "TEST" });
                // With TESTING set to TEST the count for 7002 is below 100, so it no longer gives
                // the 500 set above.
                Assert.True((int)run.Next()["QUEUE02"] < 100);
            }
        }

        [Fact]
        public void ProcStart_StartsTheSavedProgram()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                string tool = Path.Combine(run.Folder, "snapshot.sh");
                // The script appends a line to started.txt beside itself, so each of its starts
                // can be counted.
                File.WriteAllText(tool, "#!/bin/sh\necho started >> \"$(dirname \"$0\")/started.txt\"\n");
                Process.Start("chmod", "+x " + tool).WaitForExit();
                run.Send(new { CMD = "PROCSTART", FILENAME = "/bin/true", JOBGB = "U" });
                run.Send(new { CMD = "PROCSTART", FILENAME = tool, JOBGB = "U" });
                Thread.Sleep(1000);
                // An empty FILENAME starts the saved program again instead of saving a new one.
                run.Send(new { CMD = "PROCSTART", FILENAME = "", JOBGB = "" });
                Thread.Sleep(1000);

                string config = File.ReadAllText(Path.Combine(run.Folder, "config.ini"));
                // Exactly one FILENAME entry, holding the script's path under [PROC_START], shows
                // each new name replaces the old and the empty one saves nothing; USE_MODE must
                // survive the rewrite.
                Assert.Single(Regex.Matches(config, "FILENAME="));
                Assert.Matches(@"\[PROC_START\]\r?\nFILENAME=" + Regex.Escape(tool), config);
                Assert.Contains("USE_MODE=O", config);
                // Two lines: one from starting the script by name, one from the empty command
                // running the saved script.
                Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(run.Folder, "started.txt")), "started").Count);
            }
        }

        [Fact]
        public void Log_WritesTheLineIntoTheCTILog()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Send(new { CMD = "LOG", CONTENTS = "상담 메모 1" });
                AssertMessage(run.Next(), "LOG", "0");
                // The content lands in the log whose name begins with "CTI_".
                Assert.Contains("상담 메모 1", run.Log("CTI_"));
            }
        }

        [Fact]
        public void Logout_LogsOutAndRestartsTheProgram()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.Send(new { CMD = "LOGOUT" });
                AssertMessage(run.Expect("LOGOUT"), "LOGOUT", "0");
                // Polls up to 100 times every 200 ms, about 20 seconds, for a second start line in
                // the log, showing the program started again.
                for (int i = 0; i < 100 && Regex.Matches(run.Log("SoftPhone_"), "Start Success").Count < 2; i++) Thread.Sleep(200);
                Assert.Contains("monitorstop", run.CTIOutput());
                // The test connects again before sending, and the new instance must answer LOG.
                run.Connect();
                run.Send(new { CMD = "LOG", CONTENTS = "again" });
                AssertMessage(run.Expect("LOG"), "LOG", "0");
            }
        }

        [Fact]
        public void TestMode_AnswersWithoutACTIServer()
        {
            using (SoftPhoneRun run = new SoftPhoneRun("USE_MODE=T"))
            {
                // Each command, then what comes back.
                string[] commands = { "INITCTI INITCTI", "DIAL DIAL DIALING", "ANSWER ESTABLISHED", "HANGUP ACW RELEASED",
                                      "READY READY", "NOTREADY NOTREADY", "HOLD HELD", "UNHOLD UNHOLD", "AFTERPROC AFTERPROC" };
                // Each entry names the command, then the CMDs expected back in order, e.g. HANGUP
                // gives ACW before RELEASED; one payload serves every command.
                foreach (string command in commands)
                {
                    string[] names = command.Split(' ');
                    run.Send(new { CMD = names[0], CTI_USER_ID = "1001", USER_ID = "7", EXT_NO = "6001", CUST_TEL_NO = "01012345678", REASON = "2" });
                    for (int i = 1; i < names.Length; i++) Assert.Equal(names[i], (string)run.Next()["CMD"]);
                }
                Assert.DoesNotContain("open", run.CTIOutput());
            }
        }

        [Fact]
        public void WrongInput_IsAnsweredOrLogged()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Send("not json");
                run.Send(new { CMD = "SING" });
                // The first reply is for SING, so the bad JSON before it drew no message and shows
                // up only in the log; RESULT_CD is empty, not missing.
                AssertMessage(run.Next(), "NOPARSING", "", "Unknown Command");
                Assert.Contains("Received : not json", run.Log("SoftPhone_"));
            }
        }

        [Fact]
        public void CTILinkDrop_IsPushedAsDisconn()
        {
            using (SoftPhoneRun run = new SoftPhoneRun())
            {
                run.Login();
                run.StopCTI();
                AssertMessage(run.Expect("DISCONN"), "DISCONN", "0");
            }
        }
    }
}
