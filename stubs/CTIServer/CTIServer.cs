// Stand-in for the CTI server behind the NXCAPI3X controls (not a real CTI server, which commands a PBX):
// it listens on 127.0.0.1 (port: the first argument, 9709 by default), answers each request of the
// replacement controls in stubs/NXCAPI3X with the events that a CTI server sends to the monitored
// extension, and takes the far side's actions, one line at a time, from its standard input:
//   call NUMBER [UEI] [UUI] [QUEUE_DN] [CTYPE]   an inbound call to the agent (Delivered, ctype 1)
//   answer | hangup | fail                        the far party of the newest call answers, hangs up, fails
//   pwd RESULT                                    the IVR's password-confirm result
//   wait QUEUE COUNT                              the number of calls waiting in a queue
// It stops at the end of its standard input, and the connection drops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CTIServer
{
    class Call
    {
        public int Id;
        public string Other;
        public bool Held;
    }

    class Program
    {
        private static readonly object s_Lock = new object();
        private static StreamWriter s_Writer;
        private static string s_Device = "";
        private static bool s_LoggedIn;
        private static int s_AgentStatus = 1;
        private static int s_NextCallId = 1001;
        private static readonly List<Call> s_Calls = new List<Call>();
        private static readonly Dictionary<string, string> s_WaitCounts = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9709;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("CTI server stand-in listening on 127.0.0.1:" + port);
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (s_Lock) FarSide(line.Split(' '));
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("<< " + line.Replace('\t', ' '));
                    lock (s_Lock)
                    {
                        s_Writer = writer;
                        Request(line.Split('\t'));
                    }
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }

        // r[0] is the request's name, r[1] its invoke id, then its arguments in the controls' order.
        private static void Request(string[] r)
        {
            switch (r[0])
            {
                case "open":
                    s_Device = r[1];
                    break;
                case "setfeatureagentstatus":
                    SetAgentStatus(int.Parse(r[3]), r[7]);
                    break;
                case "queryagentstatus":
                    Write("R\t" + s_AgentStatus);
                    break;
                case "waitcountget":
                    string count;
                    Write("R\t" + (s_WaitCounts.TryGetValue(r[3], out count) ? count : "0"));
                    break;
                case "makecall":
                    Dial(r[3], "2", "", "");
                    break;
                case "answercall":
                    Event(6, Find(r[2]), "EventCause=22");
                    break;
                case "clearconnection":
                    Clear(Find(r[2]));
                    break;
                case "holdcall":
                    Hold(Find(r[2]));
                    break;
                case "retrievecall":
                    Retrieve(Find(r[2]));
                    break;
                case "consultationcall":
                    Hold(Find(r[2]));
                    Dial(r[4], "4", r[9], r[6]);
                    break;
                case "reconnectcall":
                    Call[] pair = { Find(r[2]), Find(r[4]) };
                    Call held = pair.FirstOrDefault(c => c != null && c.Held);
                    Clear(pair.FirstOrDefault(c => c != null && !c.Held));
                    Retrieve(held);
                    break;
                case "transfercall":
                    Call active = Find(r[4]);
                    s_Calls.Remove(Find(r[2]));
                    s_Calls.Remove(active);
                    Event(14, active, "ThirdPartyCause=1", "cnid=" + r[4]);
                    break;
                case "conferencecall":
                    Call first = Find(r[2]);
                    s_Calls.Remove(Find(r[4]));
                    if (first != null) first.Held = false;
                    Event(2, first);
                    break;
            }
        }

        private static void FarSide(string[] a)
        {
            Call newest = s_Calls.LastOrDefault();
            switch (a[0])
            {
                case "call":
                    Event(4, NewCall(a[1]), "ctype=" + Arg(a, 5, "1"), "uei=" + Arg(a, 2, ""), "uui=" + Arg(a, 3, ""), "queueDN=" + Arg(a, 4, ""));
                    break;
                case "answer":
                    Event(6, newest, "EventCause=22");
                    break;
                case "hangup":
                    Clear(newest);
                    break;
                case "fail":
                    Event(7, newest);
                    break;
                case "pwd":
                    Event(253, null, "uei=" + Arg(a, 1, ""));
                    break;
                case "wait":
                    s_WaitCounts[a[1]] = a[2];
                    break;
            }
        }

        private static string Arg(string[] a, int i, string value)
        {
            return a.Length > i ? a[i] : value;
        }

        private static void SetAgentStatus(int status, string reason)
        {
            if (status == 1)
            {
                if (s_LoggedIn) Event(202, null);
                s_LoggedIn = false;
            }
            else
            {
                if (status == 0) s_LoggedIn = true;
                int[] kinds = { 201, 0, 203, 204, 205, 206 };
                Event(kinds[status], null, "reasoncode=" + reason);
            }
            s_AgentStatus = status;
        }

        private static void Dial(string number, string ctype, string uei, string uui)
        {
            Call call = NewCall(number);
            Event(13, call);
            Event(10, call, "CalledParty=" + number);
            Event(4, call, "ctype=" + ctype, "uei=" + uei, "uui=" + uui);
        }

        private static Call NewCall(string number)
        {
            Call call = new Call { Id = s_NextCallId++, Other = number };
            s_Calls.Add(call);
            return call;
        }

        private static void Clear(Call call)
        {
            s_Calls.Remove(call);
            Event(3, call);
        }

        private static void Hold(Call call)
        {
            if (call != null) call.Held = true;
            Event(8, call);
        }

        private static void Retrieve(Call call)
        {
            if (call == null || !call.Held) return;
            call.Held = false;
            Event(12, call, "OtherParty=" + s_Device);
        }

        private static Call Find(string callId)
        {
            return s_Calls.FirstOrDefault(c => c.Id + "" == callId);
        }

        // Sends one event about the call (its id and other party) to the monitored extension.
        private static void Event(int kind, Call call, params string[] fields)
        {
            List<string> all = new List<string> { "E", kind + "", "MonitorParty=" + s_Device,
                "TimeStamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            if (call != null)
            {
                all.Add("CallRefID=" + call.Id);
                all.Add("OtherParty=" + call.Other);
            }
            all.AddRange(fields);
            Write(string.Join("\t", all));
        }

        private static void Write(string line)
        {
            Console.WriteLine(">> " + line.Replace('\t', ' '));
            try
            {
                if (s_Writer != null) s_Writer.WriteLine(line);
            }
            catch (IOException)
            {
            }
        }
    }
}
