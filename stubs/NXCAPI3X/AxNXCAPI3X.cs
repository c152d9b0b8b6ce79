// Replacement for the vendor's NXCAPI3X ActiveX controls (AxNXCAPI3XLib), which no registry serves:
// only the members that SoftPhone's WebSocketServerDaemon calls. It talks a plain line protocol over
// TCP to the CTI server stand-in of stubs/CTIServer: a request is "name<TAB>arg<TAB>...", an answer
// to a query is "R<TAB>value", an event is "E<TAB>kind<TAB>Name=Value<TAB>...".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AxNXCAPI3XLib
{
    // One connection to the CTI server, shared by the request and the event control of a gate.
    internal class CTIGate
    {
        private static readonly Dictionary<int, CTIGate> s_Gates = new Dictionary<int, CTIGate>();

        private readonly TcpClient m_Client;
        private readonly StreamWriter m_Writer;
        private volatile bool m_Closed;
        internal readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        internal readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

        private CTIGate(string host, int port, string device)
        {
            m_Client = new TcpClient(host, port);
            m_Writer = new StreamWriter(m_Client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            new Thread(Receive) { IsBackground = true }.Start();
            Send("open", device);
        }

        internal static int Open(int gateId, string host, int port, string device)
        {
            try
            {
                CTIGate gate = new CTIGate(host, port, device);
                lock (s_Gates) s_Gates[gateId] = gate;
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static CTIGate Find(int gateId)
        {
            CTIGate gate;
            lock (s_Gates) s_Gates.TryGetValue(gateId, out gate);
            return gate;
        }

        internal static int Close(int gateId)
        {
            CTIGate gate = Find(gateId);
            if (gate == null) return 0;
            lock (s_Gates) s_Gates.Remove(gateId);
            gate.m_Closed = true;
            gate.m_Client.Close();
            return 1;
        }

        // Sends one request; 1 when it was sent, 0 when the gate is not connected.
        internal static int Send(int gateId, string name, params object[] args)
        {
            CTIGate gate = Find(gateId);
            return gate == null ? 0 : gate.Send(name, args);
        }

        // Sends one query and returns the server's answer (0 when there is none).
        internal static int Query(int gateId, string name, params object[] args)
        {
            CTIGate gate = Find(gateId);
            string reply;
            if (gate == null || gate.Send(name, args) != 1 || !gate.Replies.TryTake(out reply, 5000)) return 0;
            int value;
            int.TryParse(reply, out value);
            return value;
        }

        private int Send(string name, params object[] args)
        {
            if (m_Closed) return 0;
            try
            {
                lock (m_Writer) m_Writer.WriteLine(name + "\t" + string.Join("\t", args));
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void Receive()
        {
            try
            {
                StreamReader reader = new StreamReader(m_Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("R\t")) Replies.Add(line.Substring(2));
                    else if (line.StartsWith("E\t")) Events.Enqueue(line.Substring(2));
                }
            }
            catch (Exception)
            {
            }
            if (m_Closed) return;
            m_Closed = true;
            Events.Enqueue("999"); // cubeEK_CCSEDown: the CTI link dropped
        }
    }

    public class AxNXCAPI3X : Control
    {
        public int GateId { get; set; }
        public string ServerName { get; set; }
        public string ServerName1 { get; set; }
        public int OpenPort { get; set; }
        public string OpenDevice { get; set; }
        public int LinkMode { get; set; }
        public bool LogTrace { get; set; }
        public string LogPath { get; set; }

        public int nxcapiopenserverX()
        {
            return CTIGate.Open(GateId, ServerName, OpenPort, OpenDevice);
        }

        public int nxcapiOpenServerHAX()
        {
            if (nxcapiopenserverX() == 1) return 1;
            return CTIGate.Open(GateId, ServerName1, OpenPort, OpenDevice);
        }

        public int nxcapicloseserver(int gateId, int invokeId)
        {
            return CTIGate.Close(gateId);
        }

        public int nxcapiCloseServerX(int gateId, int invokeId)
        {
            return CTIGate.Close(gateId);
        }

        public int nxcapimonitorstart(int gateId, int invokeId)
        {
            return CTIGate.Send(gateId, "monitorstart", invokeId);
        }

        public int nxcapimonitorstop(int gateId, int invokeId)
        {
            return CTIGate.Send(gateId, "monitorstop", invokeId);
        }

        public int nxcapisetfeatureagentstatus(int gateId, int invokeId, string device, int status, string agentId,
            string agentParty, string agentGroup, int reason, int workMode)
        {
            return CTIGate.Send(gateId, "setfeatureagentstatus", invokeId, device, status, agentId, agentParty, agentGroup, reason, workMode);
        }

        public int nxcapiQueryAgentStatusX(int gateId, int invokeId, string agentId, int device)
        {
            return CTIGate.Query(gateId, "queryagentstatus", invokeId, agentId, device);
        }

        public int nxcapiWaitCountGetX(int gateId, int invokeId, int queueType, string queue)
        {
            return CTIGate.Query(gateId, "waitcountget", invokeId, queueType, queue);
        }

        public int nxcapimakecall(int gateId, int invokeId, string device, string number, string uei, string uui,
            string data1, string data2, string data3, string data4)
        {
            return CTIGate.Send(gateId, "makecall", invokeId, device, number, uei, uui, data1, data2, data3, data4);
        }

        public int nxcapianswercall(int gateId, int invokeId, int callId, string device, string data)
        {
            return CTIGate.Send(gateId, "answercall", invokeId, callId, device, data);
        }

        public int nxcapiclearconnection(int gateId, int invokeId, int callId, string device, string data)
        {
            return CTIGate.Send(gateId, "clearconnection", invokeId, callId, device, data);
        }

        public int nxcapiholdcall(int gateId, int invokeId, int callId, string device)
        {
            return CTIGate.Send(gateId, "holdcall", invokeId, callId, device);
        }

        public int nxcapiretrievecall(int gateId, int invokeId, int callId, string device)
        {
            return CTIGate.Send(gateId, "retrievecall", invokeId, callId, device);
        }

        public int nxcapiconsultationcall(int gateId, int invokeId, int callId, string device, string number, int type,
            string uui, string data1, string relayNumber, string uei, string data2, string data3)
        {
            return CTIGate.Send(gateId, "consultationcall", invokeId, callId, device, number, type, uui, data1, relayNumber, uei, data2, data3);
        }

        public int nxcapireconnectcall(int gateId, int invokeId, int heldCallId, string heldDevice, int activeCallId,
            string activeDevice, string data)
        {
            return CTIGate.Send(gateId, "reconnectcall", invokeId, heldCallId, heldDevice, activeCallId, activeDevice, data);
        }

        public int nxcapitransfercall(int gateId, int invokeId, int heldCallId, string heldDevice, int activeCallId,
            string activeDevice, string data)
        {
            return CTIGate.Send(gateId, "transfercall", invokeId, heldCallId, heldDevice, activeCallId, activeDevice, data);
        }

        public int nxcapiconferencecall(int gateId, int invokeId, int heldCallId, string heldDevice, int activeCallId,
            string activeDevice, string data)
        {
            return CTIGate.Send(gateId, "conferencecall", invokeId, heldCallId, heldDevice, activeCallId, activeDevice, data);
        }

        public int nxcapipwdconfirm(int gateId, int invokeId, int userId, int type, string data)
        {
            return CTIGate.Send(gateId, "pwdconfirm", invokeId, userId, type, data);
        }
    }

    public delegate void CTIEventHandler(object sender, int nEvtKind);

    public class AxNXCAPI3XEvt : Control
    {
        private readonly System.Windows.Forms.Timer m_Timer = new System.Windows.Forms.Timer();
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
        private CTIGate m_Gate;

        // Raised with the event kind (cubeEK_*) of each event received from the CTI server.
        public event CTIEventHandler CTIEvent;

        public AxNXCAPI3XEvt()
        {
            m_Timer.Tick += Tick;
        }

        public int opengate(int gateId)
        {
            m_Gate = CTIGate.Find(gateId);
            return m_Gate == null ? 0 : 1;
        }

        public void setdelaytime(int delay)
        {
            m_Timer.Interval = delay;
        }

        public void starttimer()
        {
            OnOwnThread(m_Timer.Start);
        }

        public void stoptimer()
        {
            OnOwnThread(m_Timer.Stop);
        }

        // A Windows Forms timer ticks on the thread that starts it: the control's own.
        private void OnOwnThread(MethodInvoker action)
        {
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        private void Tick(object sender, EventArgs e)
        {
            string line;
            if (m_Gate == null || !m_Gate.Events.TryDequeue(out line)) return;
            string[] fields = line.Split('\t');
            m_Values.Clear();
            for (int i = 1; i < fields.Length; i++)
            {
                int n = fields[i].IndexOf('=');
                if (n > 0) m_Values[fields[i].Substring(0, n)] = fields[i].Substring(n + 1);
            }
            if (CTIEvent != null) CTIEvent(this, int.Parse(fields[0]));
        }

        private string Value(string name)
        {
            string value;
            return m_Values.TryGetValue(name, out value) ? value : "";
        }

        public string CallRefID { get { return Value("CallRefID"); } }
        public string MonitorParty { get { return Value("MonitorParty"); } }
        public string OtherParty { get { return Value("OtherParty"); } }
        public string CalledParty { get { return Value("CalledParty"); } }
        public string TimeStamp { get { return Value("TimeStamp"); } }
        public string ctype { get { return Value("ctype"); } }
        public string uei { get { return Value("uei"); } }
        public string uui { get { return Value("uui"); } }
        public string queueDN { get { return Value("queueDN"); } }
        public string cnid { get { return Value("cnid"); } }
        public string EventCause { get { return Value("EventCause"); } }
        public string LocalConnState { get { return Value("LocalConnState"); } }
        public string OtherPartyCause { get { return Value("OtherPartyCause"); } }
        public string CalledPartyCause { get { return Value("CalledPartyCause"); } }
        public string ThirdPartyCause { get { return Value("ThirdPartyCause"); } }
        public string reasoncode { get { return Value("reasoncode"); } }
    }
}
