/*
 * Runs a WebSocket server on the loopback address so that one local web client can drive a
 * telephony control and receive its call and agent events as JSON. Incoming text goes through
 * ParseCommand and then processCommand, which switches on the CMD field to a handler. Each handler
 * either calls the control, using call ids and devices remembered from earlier events, or, when
 * USE_MODE is "T", builds a reply itself. CheckEvent runs the other way: for one event kind it
 * reads the event control's properties, updates the shared static call state (call ids, devices,
 * HeldFlag and the pending consult, transfer and hang-up flags) and pushes a message out through
 * Send. Replies go only to the session held in m_Session, and commands that act on a call work
 * only after CheckEvent has filled in that call's ids.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using SuperWebSocket;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketEngine;
using CloseReason = SuperSocket.SocketBase.CloseReason;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SoftPhone
{
    /// <summary>
    /// One instance owns the WebSocket server and the current session. Most CTI settings and all
    /// call state are static fields, so they are shared by every instance and by the static
    /// SetAgentStatus and GetAgentStatus.
    /// </summary>
    class WebSocketServerDaemon
    {
        /// <summary>
        /// Holds the latest session accepted by NewSessionConnected, and a newer accepted
        /// connection replaces it. Both Send overloads write only to this session, so at most one
        /// client receives replies and events at a time.
        /// </summary>
        private WebSocketSession m_Session = null;
        /// <summary>
        /// Created with the instance, configured in the constructor, started by Run and stopped by
        /// Close.
        /// </summary>
        private WebSocketServer m_ServerSocket = new WebSocketServer();

        /// <summary>
        /// Win32 imports used by ProcStart to raise an already running program. FindWindow looks up
        /// a top-level window by its title (the class name is passed as null), and
        /// SetForegroundWindow activates the handle it returns.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        //CTI Param ---------------------
        private static string iniFilePath = "";
        /// <summary>
        /// The constructor fills these settings from config.ini; CTI_USER_ID, USER_ID and EXT_NO
        /// come from the INITCTI message instead. They stay strings, and numeric ones are converted
        /// with int.TryParse where they are used, so text that is not a number becomes 0.
        /// </summary>
        private static string strPrefix = "";
        private static string strPrefix2 = "";
        private static string strUsePrefix = "";
        private static string strAreaCode = "";
        private static string strCTIServerIP1 = "";
        private static string strCTIServerPort1 = "";
        private static string strCTIServerIP2 = "";
        private static string strCTIServerPort2 = "";
        private static string strLinkMode = "";
        private static string strFuncMode = "";
        private static string strLoginReady = "";
        private static string strACWCode = "";
        private static string TENANT_NAME = "";
        private static string DNIS_NUMBER = ""; //대표전화번호
        private static string strOrigin = ""; //CRM 페이지의 Origin
        private static string logLevel = "";
        private static string logFilePath = "";
        private static string logPreFix = "";
        /// <summary>
        /// SingleStepTransfer sets this before it starts a consultation. The next Delivered event
        /// sees it, completes the transfer instead of reporting RINGING or DIALING, and clears it.
        /// A failed consultation request and the Failed event also clear it.
        /// </summary>
        private static bool bSingleStepTransfer = false;
        private static string USER_ID = "";
        private static string CTI_USER_ID = "";
        private static string EXT_NO = "";
        private static string REC_FILE_NAME = "";
        private static string DIAL_NUMBER = "";
        public static string REC_DATE = "";
        public static string REC_TIME = "";
        private static string USE_MODE = "";
        private static string USE_HA = "";
        private static string OPEN_MODE = "";
        private static string AGENT_MODE = "";
        private static string WORK_MODE = "";
        private static string GET_WAITCOUNT = "";
        /// <summary>
        /// Re-read from nxCAPI3X.GateId before almost every control call, so it follows the gate
        /// set in InitCTI.
        /// </summary>
        private static int iGateId = 0;
        /// <summary>
        /// Request counter handed to the control. Most requests post-increment it, so successive
        /// requests carry different ids; it is never reset.
        /// </summary>
        private static int iInvokeId = 0;
        private static string agentParty = "";
        private static string agentGroup = "";
        private static string callType = "";
        /// <summary>
        /// A value of 1 means the next ConnectionCleared belongs to a cancelled consultation.
        /// ConsulationCancel and the PwdConfirm event set it. That ConnectionCleared reports
        /// CONSULTCANCEL instead of RELEASED and resets the flag to 0.
        /// </summary>
        private static int CONSULTCANCEL = 0;  //コンサルテーションキャンセル
        /// <summary>
        /// HangUp sets this to "1" before it asks the control to clear the connection. The next
        /// ConnectionCleared message carries the value as AGENT_HANGUP and then resets it to "0".
        /// </summary>
        private static string AGENT_HANGUP = "0";

        /// <summary>
        /// Both are overwritten from the event control at the start of every CheckEvent.
        /// MonitorParty is the device that HangUp, AnswerCall and Hold act on.
        /// </summary>
        private static string MonitorParty = "";
        private static string OtherParty = "";
        /// <summary>
        /// Call id of the last call event, kept as the string the control reports. Commands turn it
        /// into a number with Convert.ToInt32, so while it is still the empty string they throw
        /// FormatException, which their catch blocks only log.
        /// </summary>
        private static string CallRefId = "";
        /// <summary>
        /// ActiveCallId and ActiveDevice describe the leg currently in use, and HeldCallId and
        /// HeldDevice are set by the Held event. Consultation, transfer, conference and reconnect
        /// pass the held pair and the active pair together.
        /// </summary>
        private static string ActiveCallId = "";
        private static string HeldCallId = "";
        private static string ActiveDevice = "";
        private static string HeldDevice = "";
        private static string TimeData = "";
        private static string EventTime = "";
        private static string UEI = "";
        private static string UUI = "";
        /// <summary>
        /// Becomes 1 on the Held event, which marks that a consultation leg may follow. While it is
        /// set, Originated and Delivered send nothing to the client and Established reports CONSULT
        /// instead of ESTABLISHED. Retrieved (under a condition), Transferred, Conferenced,
        /// CallCleared and AfterCallWork reset it to 0.
        /// </summary>
        private static int HeldFlag = 0;
        private static AxNXCAPI3XLib.AxNXCAPI3X nxCAPI3X;
        private static AxNXCAPI3XLib.AxNXCAPI3XEvt nxCAPI3XEvt;
        /// <summary>
        /// Used only by ProcStart, which reads and stores the snapshot program path under
        /// PROC_START/FILENAME.
        /// </summary>
        private iniUtil ini = new iniUtil();
        /// <summary>
        /// InitCTI replaces these defaults by parsing LOGIN_READY and ACW_CODE. nLoginReady chooses
        /// the status requested after the LoggedOn event.
        /// </summary>
        private int nLoginReady = 1;
        /// <summary>
        /// Passed as the status argument, not the reason, to SetAgentStatus when a call ends or is
        /// transferred away. With the constructor's fallback of "3" it equals AGENT_READY, and text
        /// that does not parse gives 0, which is AGENT_LOGIN.
        /// </summary>
        private int nACWCode = 5;

        /// <summary>
        /// CMD values that processCommand accepts from the client. The same strings are reused as
        /// CMD in replies, and GETWAITCOUNT also names the config key read in the constructor.
        /// </summary>
        private const string INITCTI = "INITCTI";
        private const string DIAL = "DIAL";
        private const string HANGUP = "HANGUP";
        private const string READY = "READY";
        private const string NOTREADY = "NOTREADY";
        private const string ANSWER = "ANSWER";        
        private const string HOLD = "HOLD";
        private const string UNHOLD = "UNHOLD";
        private const string IVRAUTH = "IVRAUTH";
        private const string CONSULT = "CONSULT";
        private const string CONSULT_CANCEL = "CONSULT_CANCEL";
        private const string TRANSFER = "TRANSFER";
        private const string SINGLE_STEP_TRANSFER = "SINGLE_STEP_TRANSFER";
        private const string CONFERENCE = "CONFERENCE";
        private const string LOGOUT = "LOGOUT";
        private const string AFTERPROC = "AFTERPROC";
        private const string LOG = "LOG";
        private const string GETWAITCOUNT = "GETWAITCOUNT";
        private const string PROCSTART = "PROCSTART";

        /// <summary>
        /// Selector values for MakeEvent. AnswerCall passes ESTABLISHED in test mode.
        /// </summary>
        public const int ESTABLISHED = 10;
        public const int RELEASED = 9;
        public const int RINGING = 2;
        /// <summary>
        /// Status values passed to nxcapisetfeatureagentstatus. SetAgentStatus treats AGENT_LOGIN
        /// and AGENT_LOGOUT differently when it picks the device and the party and group arguments.
        /// </summary>
        private const int AGENT_LOGIN = 0;
        private const int AGENT_LOGOUT = 1;
        private const int AGENT_NOTREADY = 2;
        private const int AGENT_READY = 3;
        private const int AGENT_OTHER_WORK = 4;
        private const int AGENT_AFTER_CALL_WORK = 5;
        /// <summary>
        /// STATUS_CD strings sent to the client: LOGIN_ST after LoggedOn, READY_ST with READY,
        /// ACW_ST with ACW.
        /// </summary>
        private const string LOGIN_ST = "11000";
        private const string READY_ST = "12000";
        private const string CALL_ST = "13000";
        private const string ACW_ST = "14000";
        /// <summary>
        /// The NotReady paths build STATUS_CD as "210" followed by the reason text, so reason "41"
        /// gives "21041", the same text as NR_EAT.
        /// </summary>
        private const string NR = "20000";
        private const string NR_EAT = "21041";
        private const string NR_EDU = "21042";
        private const string NR_MEET = "21043";
        private const string NR_WORK = "21044";
        private const string NR_REST = "21045";
        //PBX Type
        private const int PBX_TYPE_NONE = 0; //No PBX 
        private const int PBX_TYPE_ASAI = 1; //Avaya PBX 
        private const int PBX_TYPE_MERDIAN = 2; //Nortel PBX 
        private const int PBX_TYPE_CSTA1 = 3; //CSTA1 PBX 
        private const int PBX_TYPE_CSTA2 = 4; //CSTA2 PBX 
        private const int PBX_TYPE_CSTA3 = 5; //CSTA3 PBX 

        //Event
        private const int cubeEK_CallCleared = 1;            // CallCleared event. 
        private const int cubeEK_Conferenced = 2;            // Conferenced event. 
        private const int cubeEK_ConnectionCleared = 3;            // ConnectionCleared event. 
        private const int cubeEK_Delivered = 4;            // Delivered event. 
        private const int cubeEK_Diverted = 5;            // Diverted event. 
        private const int cubeEK_Established = 6;            // Established event. 
        private const int cubeEK_Failed = 7;            // Failed event. 
        private const int cubeEK_Held = 8;            // Held event. 
        private const int cubeEK_NetworkReached = 9;            // NetworkReached event. 
        private const int cubeEK_Originated = 10;            // Originated event. 
        private const int cubeEK_Queued = 11;            // Queued event. 
        private const int cubeEK_Retrieved = 12;            // Retrieved event.
        private const int cubeEK_ServiceInitated = 13;            // ServiceInitiated event. 
        private const int cubeEK_Transferred = 14;            // Transferred event. 
        private const int cubeEK_Route = 15;            // Route event. // No longer used.
        private const int cubeEK_RouteEnded = 16;            // RouteEnded event. // No longer used.
        private const int cubeEK_DummyCall = 17;            // DummyCall event. // No longer used.
        private const int cubeEK_eDiverted = 18;            // eDiverted event. // No longer used. 
        private const int cubeEK_CallInformation = 101;            // CallInformationEvent event. 
        private const int cubeEK_DoNotDisturb = 102;            // DoNotDisturbEvent event. 
        private const int cubeEK_Forwarding = 103;            // ForwardingEvent event. 
        private const int cubeEK_MessageWaiting = 104;            // MessageWaitingEvent event. 
        private const int cubeEK_AutoAnswer = 105;            // AutoAnswerEvent event. 
        private const int cubeEK_MicrophoneMute = 106;            // MicrophoneMuteEvent event. 
        private const int cubeEK_SpeakerMute = 107;            // SpeakerMuteEvent event. 
        private const int cubeEK_SpeakerVolume = 108;            // SpeakerVolumeEvent event. 
        private const int cubeEK_SystemEventIE = 200;            // SystemEvent event. 
        private const int cubeEK_LoggedOn = 201;            // LoggedOn event. 
        private const int cubeEK_LoggedOff = 202;            // LoggedOff event. 
        private const int cubeEK_NotReady = 203;            // NotReady event. 
        private const int cubeEK_Ready = 204;            // Ready event. 
        private const int cubeEK_OtherWork = 205;            // OtherWork event. 
        private const int cubeEK_AfterCallWork = 206;            // AfterCallWork event. 
        private const int cubeEK_PwdConfirm = 253;            // PwdConfirm event. 
        private const int cubeEK_Popup = 254;            // Popup event. // No longer used.
        /// <summary>
        /// CheckEvent turns this event kind into a DISCONN message to the client.
        /// </summary>
        private const int cubeEK_CCSEDown = 999;  
        
        private const string cubeES_Null = "0";            // Null state. 
        private const string cubeES_Initiate = "1";            // Initiate state. 
        private const string cubeES_Altering = "2";            // Altering state. 
        private const string cubeES_Connect = "3";            // Connect state. 
        private const string cubeES_Hold = "4";            // Hold state. 
        private const string cubeES_Queued = "5";            // Queued state. 
        private const string cubeES_Fail = "6";            // Fail state. 
        //cubeV
        private const string cubeV_AddedParty = "1";            // 会議参加者 
        private const string cubeV_AlertingDevice = "2";            // 着呼端末 
        private const string cubeV_AnsweringDevice = "3";            // 応答端末 
        private const string cubeV_CalledNumber = "4";            // コールする電話番号 
        private const string cubeV_CallingDevice = "5";            // コールする端末 
        private const string cubeV_ConfController = "6";            // 会議管理者 
        private const string cubeV_DivertingDevice = "7";            // 転送端末 
        private const string cubeV_FailedDevice = "8";            // 失敗端末 
        private const string cubeV_HoldingDevice = "9";            // 保留端末 
        private const string cubeV_LastRedirection = "10";            //  LastRedirection端末 転送開始前のオリジナル着信端末 
        private const string cubeV_ReleasingDevice = "11";            // 解放端末 
        private const string cubeV_RetrievingDevice = "12";            // 保留解除端末 
        private const string cubeV_TransferringDevice = "13";            // 転送端末 
        private const string cubeV_TrunkUsed = "14";            // PBXで使用しているTrunk名称 
        //Call Type
        private const string CALL_TYPE_INBOUND = "1";
        /// <summary>
        /// Compared with the event's ctype string in the Delivered branch. CALL_TYPE_OUTBOUND
        /// produces DIALING; any other value produces RINGING, and CALL_TYPE_CONSULT also adds
        /// CUST_NO.
        /// </summary>
        private const string CALL_TYPE_OUTBOUND = "2";
        private const string CALL_TYPE_INNER = "3";
        private const string CALL_TYPE_CONSULT = "4";
        private const string CALL_TYPE_TRANSFER = "5";
        private const string CALL_TYPE_CONFERENCE = "6";	

        public WebSocketServerDaemon(int nPort, AxNXCAPI3XLib.AxNXCAPI3X ocx, AxNXCAPI3XLib.AxNXCAPI3XEvt evtOcx)
        {
            // SocketMode.Async has SuperSocket handle sessions asynchronously, and the three
            // handlers below are raised from its callbacks.
            m_ServerSocket.Setup(new RootConfig(), new ServerConfig
            {
                Name = "Example SoftPhone",
                Ip = "127.0.0.1",
                Port = nPort,
                Mode = SocketMode.Async
            }, SocketServerFactory.Instance);
            // Connect stores the session, message feeds ParseCommand, and close only logs and
            // closes the session.
            m_ServerSocket.NewSessionConnected += new SessionEventHandler<WebSocketSession>(NewSessionConnected);
            m_ServerSocket.NewMessageReceived += new SessionEventHandler<WebSocketSession, string>(NewMessageReceived);
            m_ServerSocket.SessionClosed += new SessionEventHandler<WebSocketSession, CloseReason>(SessionClosed);

            // CTI -------------------------------
            iniFilePath = Application.StartupPath + "\\config.ini";
            // config.ini is looked up in the executable's startup folder, not in the working
            // directory.
            iniUtil iut = new iniUtil(iniFilePath);
	        //CTI 설정 백업용
            TENANT_NAME = iut.GetIniValue("SITE", "NAME", "example");
            strUsePrefix = iut.GetIniValue("SITE", "USE_PREFIX", "N");
            strPrefix = iut.GetIniValue("SITE", "PREFIX1", "9");
            strPrefix2 = iut.GetIniValue("SITE", "PREFIX2", "8");
            strAreaCode = iut.GetIniValue("SITE", "AREACD", "031");
            DNIS_NUMBER = iut.GetIniValue("SITE", "DNIS", "0200000000");
            strOrigin = iut.GetIniValue("SITE", "ORIGIN", "");

            // InitCTI hands the first address to the control as ServerName and the second as
            // ServerName1, but it opens only the first port.
            strCTIServerIP1 = iut.GetIniValue("CTI", "IPADDR_01", "172.17.0.13");
            strCTIServerPort1 = iut.GetIniValue("CTI", "PORT_01", "9709");
            strCTIServerIP2 = iut.GetIniValue("CTI", "IPADDR_02", "172.17.0.14");
            strCTIServerPort2 = iut.GetIniValue("CTI", "PORT_02", "9709");
            agentParty = iut.GetIniValue("CTI", "AGENT_PARTY", "6200");
            agentGroup = iut.GetIniValue("CTI", "AGENT_GROUP", "6200");
            strLinkMode = iut.GetIniValue("CTI", "LINKMODE", "1");
            strFuncMode = iut.GetIniValue("CTI", "FUNCMODE", "1");
            OPEN_MODE = iut.GetIniValue("CTI", "OPENMODE", "1"); //Login시 1: EXT_No / 2: CtiUserId            
            AGENT_MODE = iut.GetIniValue("CTI", "AGENTMODE", "1"); //Login시 1: EXT_No / 2: CtiUserId
            WORK_MODE = iut.GetIniValue("CTI", "WORKMODE", "1"); //Login Workmode 0: AfterCallWork수동 / 1: AfterCallWork 자동(삭제시)
            strLoginReady = iut.GetIniValue("CTI", "LOGIN_READY", "1");
            strACWCode = iut.GetIniValue("CTI", "ACW_CODE", "3");

            // "Y" makes InitCTI and Logout use the HA open and close calls instead of the plain
            // ones.
            USE_HA = iut.GetIniValue("CTI", "USE_HA", "Y");
            // Only "T" changes behaviour. Several handlers then answer with made-up JSON and never
            // touch the control.
            USE_MODE = iut.GetIniValue("CTI", "USE_MODE", "O"); //'O':기본모드 / 'T':테스트모드
            GET_WAITCOUNT = iut.GetIniValue("CTI", GETWAITCOUNT, "0");

            // Test mode is announced in the log only.
            if("T".Equals(USE_MODE))
            {
                Logger.log("사용모드 :: " + USE_MODE);
            }

            // logFilePath becomes the control's LogPath in InitCTI.
            logLevel = iut.GetIniValue("EXT_OCX", "LOGLEVEL", "2"); //'0:사용자정의로그만 1:DB로그만 2:모든로그
            logFilePath = iut.GetIniValue("EXT_OCX", "LOGPATH", "c:\\examplecti\\Logs\\");
            logPreFix = iut.GetIniValue("EXT_OCX", "LOGPFIX", "icapi_");
            //CSTA Control 설정
            nxCAPI3X = ocx;
            // Keeps the command control and the event control. CheckEvent reads event data from
            // the second, and InitCTI and Logout start and stop its timer.
            nxCAPI3XEvt = evtOcx;
        }

        /// <summary>
        /// Start's result is only logged, so the caller cannot tell whether the port was opened.
        /// </summary>
        public void Run()
        {
            if (m_ServerSocket.Start())
            {
                Logger.log("WebSocketServer Start Success!!");
            }
            else
            {
                Logger.log("WebSocketServer Start Failed!!");
            }
        }

        /// <summary>
        /// Text that is not JSON is logged as received and dropped, with no reply to the client.
        /// </summary>
        public void ParseCommand(WebSocketSession oSession, string cmd)
        {
            JObject jsonObject = null;
            try
            {
                jsonObject = JObject.Parse(cmd);
            }
            catch(Exception)
            {
                Logger.log("Received : " + cmd);
            }
            if (jsonObject != null)
            {
                processCommand(oSession, jsonObject);
            }
        }
        

        /// <summary>
        /// Dispatches on CMD; an unknown value gets a NOPARSING reply. Most handlers read their own
        /// keys inside try blocks, so a missing key ends in a log entry and, for some commands, a
        /// failure reply with RESULT_CD "1".
        /// </summary>
        public void processCommand(WebSocketSession oSession, JObject jsonObject)
        {
            // Every message is expected to carry CMD.
            string cmd = jsonObject.GetValue("CMD").ToString();
            Logger.log("Command :: " + cmd);

            /*CTI CMD process*/
            switch (cmd)
            {
                case INITCTI:
                    InitCTI(jsonObject);
                    break;
                case DIAL:
                    MakeCall(jsonObject);
                    break;
                case ANSWER:
                    AnswerCall();
                    break;
                case READY:
                    AgentReady(jsonObject);
                    break;
                case NOTREADY:
                    AgentNotReady(jsonObject);
                    break;
                case HOLD:
                    Hold();
                    break;
                case UNHOLD:
                    UnHold();
                    break;
                case CONSULT:
                    ConsulationCall(jsonObject);
                    break;
                case CONSULT_CANCEL:
                    ConsulationCancel();
                    break;
                case TRANSFER:
                    TransferComplete();
                    break;
                case CONFERENCE:
                    ConferenceComplete();
                    break;
                case SINGLE_STEP_TRANSFER:
                    SingleStepTransfer(jsonObject); //대리상담건 실시간 전송
                    break;
                case HANGUP:
                    HangUp(jsonObject);
                    break;
                case AFTERPROC:
                    AfterCallWork(jsonObject);
                    break;
                case IVRAUTH:
                    IVRAuth(jsonObject);
                    break;
                case GETWAITCOUNT:
                    GetWaitCount(jsonObject);
                    break;
                case PROCSTART:
                    ProcStart(jsonObject);
                    break;
                case LOG:
                    // LOG writes CONTENTS to the CTI log and acknowledges with RESULT_CD "0".
                    Logger.ctilog(jsonObject.GetValue("CONTENTS").ToString());
                    Send(cmd, "0");
                    break;
                case LOGOUT:
                    Logout();
                    break;
                default:
                    Send("NOPARSING", "", "Unknown Command");
                    break;
            }
        }

        /// <summary>
        /// Sends a fixed-shape reply of CMD, RESULT_CD and MESSAGE. In this file "0" means success
        /// and "1" failure. The message text is logged even when no session is connected.
        /// </summary>
        public void Send(string cmd, string resultCode = "", string strMsg = "")
        {
            Logger.log(strMsg);
            JObject jsonObj = new JObject();
            jsonObj.Add("CMD", cmd);
            jsonObj.Add("RESULT_CD", resultCode);
            jsonObj.Add("MESSAGE", strMsg);
            if (m_Session != null)
            {
                string str = jsonObj.ToString();
                m_Session.SendResponse(str);
            }
            else
            {
                Logger.log("Session is Null");
            }
        }

        /// <summary>
        /// Sends an arbitrary JSON object. When USE_PREFIX is "Y", a non-empty TEL_NO is first
        /// passed through RemovePrefix, so the client sees numbers without the dial prefixes. A
        /// null object or a missing session sends nothing.
        /// </summary>
        public void Send(JObject jsonObj)
        {
            if (jsonObj != null)
            {                 
                //prefix
                if (strUsePrefix.Equals("Y"))
                {                    
                    if (jsonObj.GetValue("TEL_NO") != null)
                    {
                        string phone = jsonObj.GetValue("TEL_NO").ToString();
                        if (!phone.Equals(""))
                        {
                            phone = RemovePrefix(phone);
                            // Removing and re-adding TEL_NO moves it to the end of the object.
                            // With PREFIX1 "9", the value "901012345678" loses its first digit and
                            // goes out as "01012345678".
                            jsonObj.Remove("TEL_NO");
                            jsonObj.Add("TEL_NO", phone);
                        }
                    }
                }

                string str = jsonObj.ToString();
                Logger.log(str);

                if (m_Session != null)
                {
                    m_Session.SendResponse(str);
                }
            }
        }

        /// <summary>
        /// Closes the current session, if any, and then stops the listener.
        /// </summary>
        public void Close()
        {
            if(m_Session != null)
            {
                m_Session.Close();
            }
            m_ServerSocket.Stop();
        }
        
		//NaviOne CTI Control START
        public static void SetAgentStatus(int nStatus, int nReason)
        {
            // Asks the control to change this agent's status, with nReason as the reason code. A
            // failure is only logged, so the client learns the new state only from the later
            // status event, such as Ready or NotReady.
            try
            {
                iGateId = nxCAPI3X.GateId;
                string strDN = CTI_USER_ID;
                int nRouteMode = 1;                
                // WORK_MODE becomes the route mode argument. TryParse overwrites the initial 1
                // with 0 when the text is not a number.
                int.TryParse(WORK_MODE, out nRouteMode); //Working Mode 0:수동 1:자동

                // Chooses the device. AGENT_MODE "1" always uses EXT_NO. AGENT_MODE "2" uses
                // EXT_NO only for login and CTI_USER_ID for every other status. Any other mode
                // uses CTI_USER_ID.
                if (nStatus == AGENT_LOGIN && "2".Equals(AGENT_MODE))
                {
                    strDN = EXT_NO;
                }
                else if ("1".Equals(AGENT_MODE))
                {
                    strDN = EXT_NO;
                }


                int nRet = 0;
                // Logout omits the agent party and group that the other statuses send.
                if (nStatus == AGENT_LOGOUT)
                {
                    nRet = nxCAPI3X.nxcapisetfeatureagentstatus(iGateId, iInvokeId++, strDN, nStatus,
                                                                        CTI_USER_ID, "", "", nReason, nRouteMode);
                    Logger.log("SetAgentStatus(logout2) : RTN : " + nRet
                                   + " DN : " + strDN + " AgentID : " + CTI_USER_ID
                                   + " GateId : " + iGateId + " Status : " + nStatus);
                }
                else
                {
                    nRet = nxCAPI3X.nxcapisetfeatureagentstatus(iGateId, iInvokeId++, strDN, nStatus,
                                                                        CTI_USER_ID, agentParty, agentGroup, nReason, nRouteMode);

                }
				
                Logger.log("SetAgentStatus() : RTN : " + nRet
                                   + " DN : " + strDN + " AgentID : " + CTI_USER_ID
                                   + " GateId : " + iGateId + " Status : " + nStatus);
            }
            catch (Exception e)
            {
                Logger.log("Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Asks the control for this agent's status by CTI_USER_ID and the extension number (0 when
        /// EXT_NO is not numeric). The return value is only logged and exceptions are swallowed, so
        /// calling it has no effect on the JSON traffic.
        /// </summary>
        public static void GetAgentStatus()
        {
            try
            {
                iGateId = nxCAPI3X.GateId;
                int acdGrp = 0;
                int partyNo = 0;
                int agentExtid = 0;

                int.TryParse(agentGroup, out acdGrp);
                int.TryParse(agentParty, out partyNo);
                int.TryParse(EXT_NO, out agentExtid);

                int nRetStatus = nxCAPI3X.nxcapiQueryAgentStatusX(iGateId, iInvokeId++, CTI_USER_ID, agentExtid); // agentid 로 조회는 INSA 장비는 지원 안함
                Logger.log("GetAgentStatus() Status :" + nRetStatus);
            }
            catch (Exception)
            {
            }
        }

        public static void GetMultiAgentStatus()
        {
        }
        //CTI関連機能

        //CTI接続
        private void InitCTI(JObject jsonObj)
        {
            // Connects to the CTI server and logs the agent in. In normal mode no success reply is
            // sent here: the INITCTI success message is sent later by CheckEvent on LoggedOn. Only
            // an exception produces an immediate INITCTI failure reply.
            Logger.log("InitCTI() Called!!!");
            try
            {
                int nPort1 = 0;
                int nPort2 = 0;
                int nLinkMode = 1;
                int.TryParse(strCTIServerPort1, out nPort1);
                int.TryParse(strCTIServerPort2, out nPort2);
                int.TryParse(strLinkMode, out nLinkMode);
                // These two parses change the instance fields that the LoggedOn and call-end
                // events later use.
                int.TryParse(strLoginReady, out nLoginReady);
                int.TryParse(strACWCode, out nACWCode);

                // CTI_USER_ID, USER_ID and EXT_NO are required. A missing one throws, and the
                // catch below reports INITCTI with "1".
                CTI_USER_ID = jsonObj.GetValue("CTI_USER_ID").ToString();
                USER_ID = jsonObj.GetValue("USER_ID").ToString();
                EXT_NO = jsonObj.GetValue("EXT_NO").ToString();
                Logger.log(">>>> Received Data InitCTI");
                Logger.log("CTI Server IP1   : " + strCTIServerIP1);
                Logger.log("CTI Server Port1 : " + strCTIServerPort1);
                Logger.log("CTI Server IP2   : " + strCTIServerIP2);
                Logger.log("CTI Server Port2 : " + strCTIServerPort2);
                Logger.log("CTI HA           : " + USE_HA);
                Logger.log("CTI OPEN_MODE    : " + OPEN_MODE);
                Logger.log("CTI AGENT_MODE   : " + AGENT_MODE);
                Logger.log("CTI WORK_MODE    : " + WORK_MODE); //작업모드 0 : 수동 / 1:자동(삭제시)
                Logger.log("CTI User ID      : " + CTI_USER_ID);
                Logger.log("User ID          : " + USER_ID);
                Logger.log("Extension No     : " + EXT_NO);
                Logger.log("LinkMode         : " + nLinkMode);
                Logger.log("LOGIN_READY      : " + nLoginReady);
                Logger.log("ACW_CODE         : " + nACWCode);
                
                Logger.log("FUNCMODE         : " + strFuncMode);
                Logger.log("USE_PREFIX       : " + strUsePrefix);
                Logger.log("PREFIX1          : " + strPrefix);
                Logger.log("PREFIX2          : " + strPrefix2);
                Logger.log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                // Test mode replies with success at once and never touches the control.
                if("T".Equals(USE_MODE)) //TEST MODE
                {
                    Send(INITCTI, "0");
                }
                else
                {
                    // Gate 1 is fixed here, and every later call reads it back from GateId.
                    nxCAPI3X.GateId = 1;
                    nxCAPI3X.LogTrace = true;
                    nxCAPI3X.LogPath = logFilePath;
                    iGateId = nxCAPI3X.GateId;
                    // The two configured servers become the primary and the secondary names;
                    // LinkMode and OpenPort follow.
                    nxCAPI3X.ServerName = strCTIServerIP1;          //회선정보 재조합 필요(장애를 위한)
                    nxCAPI3X.ServerName1 = strCTIServerIP2;         //회선정보 재조합 필요(장애를 위한)
                    nxCAPI3X.LinkMode = nLinkMode;
                    nxCAPI3X.OpenPort = nPort1;

                    // OPEN_MODE "1" opens the extension device; any other value opens the CTI user
                    // id.
                    if ("1".Equals(OPEN_MODE))
                    {
                        nxCAPI3X.OpenDevice = EXT_NO;
                    }
                    else
                    {
                        nxCAPI3X.OpenDevice = CTI_USER_ID;
                    }

                    int nret = 0;
                    
                    // The HA or plain open result is only logged; the monitor start below runs
                    // either way.
                    if ("Y".Equals(USE_HA))
                    {
                        nret = nxCAPI3X.nxcapiOpenServerHAX();
                        Logger.log("CTI|InitCTI()|nxcapiOpenServerHAX() :: Ret:" + nret + ", gid:" + iGateId);
                    }
                    else
                    {
                        nret = nxCAPI3X.nxcapiopenserverX();
                        Logger.log("CTI|InitCTI()|nxcapiopenserverX() :: Ret:" + nret + ", gid:" + iGateId);
                    }
                    // Event delivery is enabled only when monitor start returns 1. The event
                    // control then opens the same gate, gets a delay of 100 and starts its timer.
                    // With any other result no events arrive, so the client never sees INITCTI
                    // success.
                    nret = nxCAPI3X.nxcapimonitorstart(iGateId, iInvokeId);
                    if(nret == 1)
                    {
                        nxCAPI3XEvt.opengate(iGateId);
                        Logger.log("CTI|InitCTI()|nxcapimonitorstart() :: Succeeded GateId:" + iGateId);
                        nxCAPI3XEvt.setdelaytime(100);
                        nxCAPI3XEvt.starttimer();
                    }

                    //Login Set
                    SetAgentStatus(AGENT_LOGOUT, 0);
                    // A logout is requested just before this login, so a session left over from an
                    // earlier run is ended first.
                    SetAgentStatus(AGENT_LOGIN, 0);
                }
                
            }
            catch (Exception e)
            {
                // The stack trace goes to the log and only the exception message goes to the
                // client.
                Logger.log("Error : " + e.StackTrace);
                Send(INITCTI, "1", e.Message);
            }

        }
        
        /// <summary>
        /// Places an outbound call to CUST_TEL_NO after local normalisation. A failed request is
        /// reported right away as DIAL "1"; success is reported later by the Originated event.
        /// </summary>
        private void MakeCall(JObject jsonObj)
        {
            Logger.log("MakeCall() Called!!");
            try
            {
                string DialNumber = jsonObj.GetValue("CUST_TEL_NO").ToString();
                Logger.log(">>>> Received Data MakeCall");
                Logger.log("고객전화번호 : " + DialNumber);
                Logger.log("센터지역번호 : " + strAreaCode);
                Logger.log("접두어       : " + strPrefix);
                Logger.log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                // Numbers shorter than 4 characters are rejected before any control call.
                if (DialNumber == null || DialNumber.Length < 4)
                {
                    Send(DIAL, "1", "전화번호 확인이 필요합니다.");
                    return;
                }

                // Strips the centre's own area code. With AREACD "031", "0311234567" becomes
                // "1234567". Area codes of 0 or 1 characters are ignored.
                if ((strAreaCode != null) && (strAreaCode.Length > 1))
                {
                    if (strAreaCode.Equals(DialNumber.Substring(0, strAreaCode.Length)))
                    {
                        DialNumber = DialNumber.Substring(strAreaCode.Length);
                    }
                }

                // With prefixes on, the stripped number goes through AddPrefix. "1234567" stays as
                // it is because it starts with "1", while "2345678" becomes "82345678" with
                // PREFIX2 "8".
                if (strUsePrefix.Equals("Y"))
                {
                    DialNumber = AddPrefix(DialNumber);
                }

                Logger.log("CTI|MakeCall()|DialNumber :[" + DialNumber + "]");
                int nRet = 0;
                
                // Test mode sends DIAL and then DIALING 500 ms apart. The sleep blocks the thread
                // that delivered the message.
                if("T".Equals(USE_MODE))
                {
                    JObject tmpObj = new JObject();
                    tmpObj.Add("CMD", DIAL);
                    tmpObj.Add("RESULT_CD", "0");
                    tmpObj.Add("REC_KEY", "녹취키");
                    tmpObj.Add("TEL_NO", DialNumber);
                    tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    Send(tmpObj);
                    System.Threading.Thread.Sleep(500);

                    tmpObj.Remove("CMD");
                    tmpObj.Remove("EVT_TIME");
                    tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    tmpObj.Add("CMD", "DIALING");
                    tmpObj.Add("CALL_TYPE", CALL_TYPE_OUTBOUND);
                    Send(tmpObj);
                }
                else
                {
                    iGateId = nxCAPI3X.GateId;

                    nRet = 0;

                    // AGENT_MODE "1" dials from the extension; any other value dials from the CTI
                    // user id.
                    if("1".Equals(AGENT_MODE))
                    {
                        nRet = nxCAPI3X.nxcapimakecall(iGateId, iInvokeId++, EXT_NO, DialNumber, "", "", "", "", "", "");
                        Logger.log("CTI|MakeCall()|nRet : " + nRet + "  EXT_NO :" + EXT_NO + "  PhoneNumber : " + DialNumber);
                    }
                    else
                    {
                        nRet = nxCAPI3X.nxcapimakecall(iGateId, iInvokeId++, CTI_USER_ID, DialNumber, "", "", "", "", "", "");
                        Logger.log("CTI|MakeCall()|nRet : " + nRet + "  CTI_USER_ID :" + CTI_USER_ID + "  PhoneNumber : " + DialNumber);
                    } 

                    // Only a return value other than 1 is reported here.
                    if(nRet != 1)
                    {
                        Send(DIAL, "1", "전화걸기 실패하였습니다.");
                    }
                } // eof else {CTI}
            }
            catch (Exception ex)
            {
                Logger.log("CTI|MakeCall()|" + ex.Message);
                Send(DIAL, "1", "전화걸기 실패하였습니다.");
            }
        }

        /// <summary>
        /// Clears this agent's connection on the call in CallRefId at MonitorParty. The RELEASED
        /// message comes from the ConnectionCleared event, not from here. Test mode sends ACW and
        /// then RELEASED 500 ms apart.
        /// </summary>
        private void HangUp(JObject jsonObj)
        {
            Logger.log("HangUp() Called!!");
            try
            {
                if("T".Equals(USE_MODE))
                {
                    JObject jsonObj2 = new JObject();
                    jsonObj2.Add("CMD", "ACW");
                    jsonObj2.Add("STATUS_CD", ACW_ST);
                    Send(jsonObj2);
                    System.Threading.Thread.Sleep(500);

                    jsonObj2.Remove("CMD");
                    jsonObj2.Remove("STATUS_CD");
                    jsonObj2.Add("CMD", "RELEASED");
                    jsonObj2.Add("TEL_NO", "전화번호");
                    jsonObj2.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    Send(jsonObj2);
                }
                else
                {
                    // Marks the coming ConnectionCleared as caused by this agent.
                    AGENT_HANGUP = "1";
                    iGateId = nxCAPI3X.GateId;

                    int nRet = nxCAPI3X.nxcapiclearconnection(iGateId, iInvokeId++, System.Convert.ToInt32(CallRefId), MonitorParty,"");
                    Logger.log("CTI|HangUp()| nxcapiclearconnection()|" + nRet + ",CallID:" + CallRefId + ", moni:" + MonitorParty + ", AId:" + ActiveCallId + ", ADiv:" + ActiveDevice);
                }
            }
            catch (Exception ex)
            {
                Logger.log("CTI|HangUp()|" + ex.Message);
            }

        }

        /// <summary>
        /// Answers the ringing call recorded by the last event. In test mode MakeEvent sends a
        /// synthetic ESTABLISHED; otherwise the Established event reports the result.
        /// </summary>
        private void AnswerCall()
        {
            Logger.log("AnswerCall() Called!!");
            try
            {
                if ("T".Equals(USE_MODE))
                {
                    MakeEvent(ESTABLISHED);
                }
                else
                {
                    iGateId = nxCAPI3X.GateId;

                    int nRet = nxCAPI3X.nxcapianswercall(iGateId, iInvokeId++, System.Convert.ToInt32(CallRefId), MonitorParty, "");

                    Logger.log("CTI|AnswerCall()| nxcapianswercall()|nRet : " + nRet);
                }
            }
            catch (Exception ex)
            {
                Logger.log("CTI|AnswerCall()|" + ex.Message);
            }
        }

        /// <summary>
        /// Sends an AFTERPROC reply only in test mode; otherwise the command is logged and ignored.
        /// </summary>
        private void AfterCallWork(JObject jsonObj)
        {
            Logger.log("AfterCallWork() Called!!");
            if ("T".Equals(USE_MODE))
            {
                Send(AFTERPROC, "0", "");
            }
        }

        /// <summary>
        /// In normal mode the READY reply comes from the Ready event, not from this handler.
        /// </summary>
        private void AgentReady(JObject jsonObj)
        {
            Logger.log("AgentReady() Called!!");
            if ("T".Equals(USE_MODE))
            {
                JObject jsonObj2 = new JObject();
                jsonObj2.Add("CMD", READY);
                jsonObj2.Add("RESULT_CD", "0");
                jsonObj2.Add("STATUS_CD", READY_ST);
                Send(jsonObj2);
            }
            else
            {
                SetAgentStatus(AGENT_READY, 0);
            }               
        }

        /// <summary>
        /// Sets Not Ready with the client's REASON. A missing REASON throws and is answered with
        /// NOTREADY "1".
        /// </summary>
        private void AgentNotReady(JObject jsonObj)
        {
            Logger.log("AgentNotReady() Called!!");

            try
            {
                String strReason = jsonObj.GetValue("REASON").ToString();
                int nReason = 0;
                // A reason that is not numeric is sent to the control as 0.
                int.TryParse(strReason, out nReason);

                if ("T".Equals(USE_MODE))
                {
                    JObject jsonObj2 = new JObject();
                    jsonObj2.Add("CMD", NOTREADY);
                    jsonObj2.Add("RESULT_CD", "0");
                    jsonObj2.Add("REASON", strReason);
                    // Test mode builds STATUS_CD the same way the NotReady event does, for example
                    // "210" plus "42" gives "21042".
                    jsonObj2.Add("STATUS_CD", "210" + strReason);
                    Send(jsonObj2);
                }
                else
                {
                    SetAgentStatus(AGENT_NOTREADY, nReason);
                }
                    
            }
            catch (Exception e)
            {
                Logger.log("CTI|AgentNotReady()|" + e.Message);
                Send(NOTREADY, "1", e.Message);
            }
        }

        /// <summary>
        /// Puts the call in CallRefId on hold at MonitorParty. HELD is reported by the Held event,
        /// and only a thrown exception produces HOLD "1".
        /// </summary>
        private void Hold()
        {
            Logger.log("Hold() Called!!");
            try
            {
                if ("T".Equals(USE_MODE))
                {
                    Send("HELD", "0");
                }
                else
                {
                    iGateId = nxCAPI3X.GateId;

                    int nRet = nxCAPI3X.nxcapiholdcall(iGateId, iInvokeId++, System.Convert.ToInt32(CallRefId), MonitorParty);
                    Logger.log("CTI|Hold()|" + nRet + ", CallID:" + CallRefId + ", moni:" + MonitorParty);
                }
            }
            catch (Exception e)
            {
                Logger.log("CTI|Hold()|" + e.Message);
                Send(HOLD, "1", e.Message);
            }
        }

        /// <summary>
        /// Retrieves CallRefId at HeldDevice. UNHOLD is reported by the Retrieved event, and
        /// exceptions are only logged.
        /// </summary>
        private void UnHold()
        {
            Logger.log("UnHold() Called!!");
            try
            {
                if ("T".Equals(USE_MODE))
                {
                    Send(UNHOLD, "0");
                }
                else
                {
                    iGateId = nxCAPI3X.GateId;

                    int nRet = nxCAPI3X.nxcapiretrievecall(iGateId, iInvokeId++, System.Convert.ToInt32(CallRefId), HeldDevice);
                    Logger.log("CTI|UnHold()|" + nRet + ", CallID:" + CallRefId + ", hDiv:" + HeldDevice);
                }
            }
            catch (Exception ex)
            {
                Logger.log("CTI|UnHold()|" + ex.Message);
            }
        }

        /// <summary>
        /// Starts a consultation from the active leg. This handler has no test-mode branch, so it
        /// always calls the control. CONSULT_TYPE, TEL_NO, CUST_NO, CONTENTS and RELAYNUM must all
        /// be present; a missing one throws and the client gets CONSULT "1".
        /// </summary>
        private void ConsulationCall(JObject json)
        {
            Logger.log("ConsulationCall() Called!!");
            try
            {
                //ConsultType == 0 : 일반 컨설팅 전화, ConsultType == 1 : 대리상담 컨설팅 전화
                string consultType = json.GetValue("CONSULT_TYPE").ToString();
                string telNo = json.GetValue("TEL_NO").ToString();
                string custNo = json.GetValue("CUST_NO").ToString();
                string contents = json.GetValue("CONTENTS").ToString();
                string relayNum = json.GetValue("RELAYNUM").ToString();

                if (strUsePrefix.Equals("Y"))
                {                    
                    telNo = AddPrefix(telNo);
                }

                
                Logger.log(">>>> Received Data ConsulationCall");
                Logger.log("ConsultType : " + consultType);
                Logger.log("TelNo       : " + telNo);
                Logger.log("CustNo      : " + custNo);
                Logger.log("USER_ID     : " + USER_ID);
                Logger.log("EXT_NO      : " + EXT_NO);
                Logger.log("Contents    : " + contents);
                Logger.log("RelayNum    : " + relayNum);
                Logger.log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                iGateId = nxCAPI3X.GateId;

                // The new leg is reported when its Established event arrives while HeldFlag is 1,
                // which produces a CONSULT message.
                int nRet = nxCAPI3X.nxcapiconsultationcall(iGateId, iInvokeId++, System.Convert.ToInt32(ActiveCallId), ActiveDevice, telNo, 0, custNo, "", relayNum, contents, "", "");

                Logger.log("CTI|ConsulationCall()|" + nRet);
                // Clears a pending single-step transfer when the request is refused, so a later
                // Delivered event is not treated as its target.
                if (nRet != 1)
                {
                    bSingleStepTransfer = false;
                }
            }
            catch (Exception e)
            {
                Logger.log("CTI|ConsulationCall()|" + e.Message);
                bSingleStepTransfer = false;
                Send(CONSULT, "1", "");
            }
        }

        /// <summary>
        /// Reconnects the held call and drops the consultation leg. Setting CONSULTCANCEL first
        /// makes the resulting ConnectionCleared report CONSULTCANCEL. The two GetAgentStatus calls
        /// before and after only add log entries.
        /// </summary>
        private void ConsulationCancel()
        {
            Logger.log("ConsulationCancel() Called!!");
            try
            {
                int nRet = 0;
                //CTI_CONSULATION Cancel flag
                CONSULTCANCEL = 1;

                iGateId = nxCAPI3X.GateId;

                GetAgentStatus();

                nRet = nxCAPI3X.nxcapireconnectcall(iGateId, iInvokeId++, System.Convert.ToInt32(HeldCallId), HeldDevice, System.Convert.ToInt32(ActiveCallId), ActiveDevice, "");

                Logger.log("CTI|reconnect()|" + nRet + ", hID:" + HeldCallId + ", hDiv:" + HeldDevice + ", AId:" + ActiveCallId + ", ADiv:" + ActiveDevice);

                GetAgentStatus();
            }
            catch (Exception e)
            {
                Logger.log("CTI|ConsulationCancel()|" + e.Message);
            }
        }

        /// <summary>
        /// Retrieves the held call by HeldCallId and HeldDevice. Only the ConnectionCleared
        /// handling of a cancelled consultation calls it, as a fallback when the held call was not
        /// reconnected.
        /// </summary>
        private void RetrieveCall()
        {
            Logger.log("RetrieveCall() Called!!");
            try
            {
                int nRet = 0;

                iGateId = nxCAPI3X.GateId;

                GetAgentStatus();

                nRet = nxCAPI3X.nxcapiretrievecall(iGateId, iInvokeId++, System.Convert.ToInt32(HeldCallId), HeldDevice);

                Logger.log("CTI|RetrieveCall()|" + nRet + ", GateID : " + iGateId + ", InvokeId : " + iInvokeId + ", CallID : " + CallRefId + ", RetrieveDevice : " + HeldDevice);

                GetAgentStatus();
            }
            catch (Exception e)
            {
                Logger.log("CTI|RetrieveCall Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Joins the held and the active call into a transfer. It is used both for the client's
        /// TRANSFER command and by CheckEvent when a single-step consultation reaches Delivered.
        /// The result arrives as a Transferred event.
        /// </summary>
        private void TransferComplete()
        {
            Logger.log("TransferComplete() Called!!");
            try
            {
                iGateId = nxCAPI3X.GateId;

                int nRet = nxCAPI3X.nxcapitransfercall(iGateId, iInvokeId++, System.Convert.ToInt32(HeldCallId), HeldDevice, System.Convert.ToInt32(ActiveCallId), ActiveDevice, "");
                Logger.log("CTI|transferCall()|" + nRet
                    + " , iGateId : " + iGateId   
                    + "   , iInvokeId : " + iInvokeId   
                    + " , HeldCallId : " + HeldCallId
                    + "   , HeldDevice : " + HeldDevice   
                    + "   , ActiveCallId : " + ActiveCallId
                    + "   , ActiveDevice : " + ActiveDevice);
            }
            catch (Exception e)
            {
                Logger.log("CTI|TransferComplete()|" + e.Message);
            }
        }

        /// <summary>
        /// Joins the held and the active call into a conference, which is reported by the
        /// Conferenced event.
        /// </summary>
        private void ConferenceComplete()
        {
            Logger.log("ConferenceComplete() Called!!");
            try
            {
                iGateId = nxCAPI3X.GateId;

                int nRet = nxCAPI3X.nxcapiconferencecall(iGateId, iInvokeId++, System.Convert.ToInt32(HeldCallId), HeldDevice, System.Convert.ToInt32(ActiveCallId), ActiveDevice, "");

                Logger.log("CTI|ConferenceCall()|" + nRet);
            }
            catch (Exception e)
            {
                Logger.log("CTI|ConferenceCall()|" + e.Message);
            }
        }

        //대리상담 3자통화건의 실시간 전송
        private void SingleStepTransfer(JObject jsonObj)
        {
            // A consultation whose Delivered event triggers TransferComplete, so the target is
            // connected without a second command from the client.
            Logger.log("SingleStepTransfer() Called!!");
            bSingleStepTransfer = true;
            ConsulationCall(jsonObj);
        }

        /// <summary>
        /// Queries the waiting count of up to two queues. A queue given as the empty string is not
        /// queried and reports 0. QUEUE01, QUEUE02 and TESTING must all be present, or the
        /// exception is only logged and nothing is sent.
        /// </summary>
        private void GetWaitCount(JObject jsonObj)
        {
            Logger.log("GetWaitCount() Called!!");
            try
            {
                JObject tmpObj = new JObject();
                String strQueue01 = jsonObj.GetValue("QUEUE01").ToString();
                String strQueue02 = jsonObj.GetValue("QUEUE02").ToString();
                String strTestFlag = jsonObj.GetValue("TESTING").ToString();
                int nQueue01 = 0;
                int nQueue02 = 0;

                iGateId = nxCAPI3X.GateId;
                if (!strQueue01.Equals(""))
                {
                    nQueue01 = nxCAPI3X.nxcapiWaitCountGetX(iGateId, iInvokeId++, 1, strQueue01); //1-ACD, //2-VIVR
                    Logger.log("CTI|GetWaitCount()|Q1 " + strQueue01 + ":" + nQueue01);
                }

                if (!strQueue02.Equals(""))
                {
                    nQueue02 = nxCAPI3X.nxcapiWaitCountGetX(iGateId, iInvokeId++, 1, strQueue02); //1-ACD, //2-VIVR
                    Logger.log("CTI|GetWaitCount()|Q2 " + strQueue02 + ":" + nQueue02);
                }

                // TESTING equal to "TEST" replaces both counts with random values from 0 to 99;
                // Random.Next excludes its upper bound.
                if (strTestFlag.Equals("TEST"))
                {
                    System.Random rad = new System.Random();
                    nQueue01 = rad.Next(0, 100);
                    nQueue02 = rad.Next(0, 100);
                }

                tmpObj.Add("CMD", GETWAITCOUNT);
                tmpObj.Add("QUEUE01", nQueue01.ToString());
                tmpObj.Add("QUEUE02", nQueue02.ToString());
                // This reply uses a 14-digit timestamp, while most call events use 6-digit time
                // only.
                tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                Send(tmpObj);
            }
            catch (Exception e)
            {
                Logger.log("CTI|GetWaitCount()|" + e.Message);
            }
            
        }

        //상담결과입력 전 스냅샷 프로세스 호출 
        private void ProcStart(JObject jsonObj)
        {
            // Starts the configured program, or raises it if it already runs. JOBGB "U" first
            // stores FILENAME in the ini file, with an empty name stored as the default path.
            // Errors, including a program that cannot be started, are only logged.
            Logger.log("ProcStart() Called!!");
            try
            {
                JObject tmpObj = new JObject();
                String strFilename = jsonObj.GetValue("FILENAME").ToString();
                String strJobGb = jsonObj.GetValue("JOBGB").ToString();

                if (strJobGb.Equals("U")) //파일명 갱신 요청인 경우 
                {
                    Logger.log("CMD UPDATE >> " + strFilename);
                    if (strFilename.Equals(""))
                    {
                        strFilename = "C:\\Windows\\system32\\SnippingTool.exe";
                    }
                    ini.SetIniValue("PROC_START", "FILENAME", strFilename);
                }

                //스냅샷프로세스 
                if (strFilename.Equals(""))
                {
                    // An empty FILENAME falls back to the stored path and then to the default
                    // path, so the name is never empty below.
                    strFilename = ini.GetIniValue("PROC_START", "FILENAME", "C:\\Windows\\system32\\SnippingTool.exe");
                    if (strFilename.Equals(""))
                    {
                        strFilename = "C:\\Windows\\system32\\SnippingTool.exe";
                    }
                }

                // The comparison ignores case through ToUpper. On 64-bit Windows the path is
                // rewritten to sysnative, the alias that lets a 32-bit process reach the native
                // System32 folder instead of the redirected one.
                string Snapshot32 = "C:\\WINDOWS\\SYSTEM32\\SNIPPINGTOOL.EXE";
                if (strFilename.ToUpper().Equals(Snapshot32)) { 
                    Logger.log("upper >> " + Path.GetDirectoryName(strFilename).ToUpper() + " : " + Snapshot32);
                    if (Environment.Is64BitOperatingSystem)
                    {
                        strFilename = "C:\\Windows\\sysnative\\SnippingTool.exe";
                    }
                }

                Logger.log("Start!! >> " + strFilename);
                                
                // Matching is by file name without extension, so any running process with that
                // name counts. Only the first match is raised, and it is found through its main
                // window title.
                string processname = Path.GetFileNameWithoutExtension(strFilename); //프로세스명 
                Process[] p = Process.GetProcessesByName(processname);
                if (p.Length > 0)    //실행되고 있는 경우
                {
                    String title = p[0].MainWindowTitle;
                    IntPtr window = FindWindow(null, title);
                    SetForegroundWindow(window);
                }
                else                //실행되고 있지 않은 경우     
                {
                    Process.Start(strFilename);
                }
            }
            catch (Exception e)
            {
                Logger.log("CTI|ProcStart()|" + e.Message);
            }
        }

        /// <summary>
        /// Sends a password confirmation request for USER_ID with CONTENTS. USER_ID must be numeric
        /// or Convert.ToInt32 throws and the request is only logged. TEL_NO is prefixed but only
        /// logged. The answer arrives as the PwdConfirm event.
        /// </summary>
        private void IVRAuth(JObject jsonObj)
        {
            Logger.log("IVRAuth() Called!!");
            try
            {
                string telNo = jsonObj.GetValue("TEL_NO").ToString();
                string userId= jsonObj.GetValue("USER_ID").ToString();
                string contents= jsonObj.GetValue("CONTENTS").ToString();

                if (strUsePrefix.Equals("Y"))
                {
                    telNo = AddPrefix(telNo);
                }

                Logger.log(">>>> Received Data SingleStepTransfer");
                Logger.log("TelNo       : " + telNo);
                Logger.log("UserId      : " + userId);
                Logger.log("Contents    : " + contents);
                Logger.log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");

                iGateId = nxCAPI3X.GateId;
                // The answer is reported as an IVRAUTH message by the PwdConfirm event.
                int nRet = nxCAPI3X.nxcapipwdconfirm(iGateId, iInvokeId++, System.Convert.ToInt32(userId), 1, contents);

                Logger.log("CTI|IVRAuth()|" + nRet);
            }
            catch (Exception e)
            {
                Logger.log("CTI|IVRAuth()|" + e.Message);
            }
        }

        //CTI 연결해제 프로그램은 계속 CTI 로그아웃으로 변경
        //NaviOne CTI 프로그램종료
        private void Logout()
        {
            // Logs the agent out, stops monitoring and closes the server connection, then always
            // sends LOGOUT "0" and calls ProcessUtil.Restart, even after an exception or in test
            // mode.
            Logger.log("Logout() Called!!");
            try
            {
                if ("T".Equals(USE_MODE))
                {
                }
                else
                {
                    //로그아웃          
                    SetAgentStatus(AGENT_LOGOUT, 0);

                    //monitor stop  
                    System.Threading.Thread.Sleep(1000);
                    // The one-second pause comes after the logout request and before monitor stop.
                    iGateId = nxCAPI3X.GateId;

                    // The event control's timer is stopped only when monitor stop returns 1.
                    int nRet = nxCAPI3X.nxcapimonitorstop(iGateId, iInvokeId++);
                    Logger.log("CTI|monitorStop()|" + nRet);

                    if (nRet == 1)
                    {
                        Logger.log("CTI|NXCAPI3X.nxcapimonitorstop() | ret : succeeded");
                        nxCAPI3XEvt.stoptimer();
                    }

                    iGateId = nxCAPI3X.GateId;
                    //close server    
                    if ("Y".Equals(USE_HA))
                    {
                        // The close call matches the open call chosen in InitCTI by USE_HA.
                        nRet = nxCAPI3X.nxcapiCloseServerX(iGateId, iInvokeId);
                        Logger.log("CTI|nxcapiCloseServerX() HA:Y :: Ret:" + nRet + ", gid:" + iGateId);
                    }
                    else
                    {
                        nRet = nxCAPI3X.nxcapicloseserver(iGateId, iInvokeId);
                        Logger.log("CTI|nxcapicloseserver() HA:N :: Ret:" + nRet + ", gid:" + iGateId);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.log("CTI|Logout()|" + ex.Message);
            }

            // The reply is sent before the restart call.
            Send(LOGOUT, "0");
            ProcessUtil.Restart();
        }
			
		//CTI Utility Function-------------------
		public String AddPrefix(String sPhone)
		{
			// Adds dial prefixes by length, where lengths are those of the string returned by
			// Util.GetNumericString. Nine or more characters starting with "0" get PREFIX1, and so
			// does a length of exactly 8. Other lengths go to the short-number rules below. An
			// exception returns whatever had been computed so far.
			String strRet = "";
			try
			{
                int nLength = 0;
				strRet = Util.GetNumericString(sPhone);
				nLength = strRet.Length;

				if (nLength == 0)
				{
					return strRet;
				}
                else if (nLength >= 9) //전화번호에서 '0'이 첨부된 경우
				{
					// Long numbers that do not start with "0" are logged and returned without a
					// prefix. With PREFIX1 "9", "01012345678" becomes "901012345678".
					if(strRet.Substring(0,1) != "0")
					{
						Logger.log("ERROR : AddPrefix1 :[" + sPhone + "]");
					}	
					else
					{
						strRet = strPrefix + strRet;
					}
				}
				//8자리 일경우
                else if (nLength == 8)
				{
					// For example "12345678" becomes "912345678".
					strRet = strPrefix + strRet;
				}
				//5 ~ 7자리까지
				else 
				{
					//5자리 일경우 9로 시작하는지 확인
					if((strRet.Substring(0,1) != "9") && (nLength == 5))
					{
						// A 5-character number not starting with "9" is logged and returned
						// unchanged.
						Logger.log("ERROR : AddPrefix2 :[" + strRet + "]");

					}
					else if(nLength < 4 || nLength == 6)
					{
						// Lengths 1 to 3 and length 6 are logged and returned unchanged, so only
						// 4, 5 and 7 reach the branch below.
						Logger.log("ERROR : AddPrefix3 :[" + strRet + "]");
						return strRet;
					}
					else
					{
                        // A 5-character number starting with "9" first loses its leading prefix.
                        // With defaults, "91234" becomes "1234" and "95678" becomes "5678".
                        if (nLength == 5)
                        {
                            strRet = RemovePrefix(strRet); //5자리 같은 경우 prefix2의 값을 변경하여정보 보내는 경우가 존재
                        }
						//strRet의 첫번째 문자가 1이 아닐시 prefix2를 부여
						if(strRet.Substring(0,1) != "1")
						{
                            // Numbers not starting with "1" get PREFIX2, so "5678" becomes "85678"
                            // and "2345678" becomes "82345678", while "1234" stays as it is.
                            strRet = strPrefix2 + strRet;
						}
					}
				}

				return strRet;
			}
			catch (Exception)
			{
				Logger.log("ERROR : AddPrefix : " + sPhone);
				return strRet;
			}
		}

        /// <summary>
        /// prefix 제거시 7~8자리 사이 값으로 정보가 존재하는 경우 존재
        /// prefix2 제거시 5자리 값으로 정보가 존재하는 경우 존재
        /// </summary>
        public String RemovePrefix(String sPhone)
		{
			// Strips one leading PREFIX1 character and then one leading PREFIX2 character,
			// comparing single characters. With defaults, "901012345678" becomes "01012345678".
			// Empty input returns empty, and an exception returns whatever had been computed so
			// far.
			String strRet = "";
			try
			{
                int nLength = 0;
				strRet = Util.GetNumericString(sPhone);
				nLength = strRet.Length;

				if (nLength == 0)
				{
					return strRet;
				}

                if (strRet.Substring(0, 1) == strPrefix)
                {
                    strRet = strRet.Substring(1, nLength - 1);
                }
                
                if (strRet.Substring(0, 1) == strPrefix2)
                {
                    strRet = strRet.Substring(1, nLength - 1);
                }

				return strRet;
			}
			catch (Exception)
			{
                Logger.log("ERROR : RemovePrefix : " + sPhone);
                return strRet;
			}
		}

		/// <summary>
		/// Builds synthetic events for test mode and sends them through Send(JObject), so prefix
		/// removal still applies to TEL_NO.
		/// </summary>
		public void MakeEvent(int nEvent)
		{
			JObject tmpObj = new JObject();

            Logger.log("CTI|MakeEvent|Evnt:" + nEvent);

			switch (nEvent) 
			{
                case ESTABLISHED:
                    tmpObj.Add("CMD", "ESTABLISHED");
                    tmpObj.Add("TEL_NO", DIAL_NUMBER);
                    tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    tmpObj.Add("REC_KEY", "녹취키");
                    Send(tmpObj);
					break;
                case RELEASED:
                    tmpObj.Remove("CMD");
                    tmpObj.Remove("STATUS_CD");
                    tmpObj.Add("CMD", "RELEASED");
                    tmpObj.Add("TEL_NO", DIAL_NUMBER);
                    tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    Send(tmpObj);
                    System.Threading.Thread.Sleep(500);

                    tmpObj.Add("CMD", "ACW");
                    tmpObj.Add("STATUS_CD", ACW_ST);
                    Send(tmpObj);
					break;
                // Sends a fixed sample incoming call with CALL_TYPE_INBOUND.
                case RINGING: //사용하는 부분이 없음 
                    tmpObj.Add("CMD", "RINGING");
                    tmpObj.Add("TEL_NO", "01000000000");
                    tmpObj.Add("MESSAGE", "7000^01000000000^010000^7002");
                    tmpObj.Add("CALL_TYPE", CALL_TYPE_INBOUND);
                    tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("HHmmss"));
                    Send(tmpObj);
					break;
			}
		}

		//Event Check
		public void CheckEvent(int nEvtKind)
		{
            // Handles one event kind from the event control. The control's current properties are
            // taken to describe that event, and the shared call state is updated before most
            // client messages are sent. Commands issued from here (transfer, agent status, clear,
            // reconnect, retrieve) run within this call.
            Logger.log("EventKind :: " + nEvtKind.ToString() );
			// Both parties are refreshed for every event before the switch, so a command issued
			// right after any event acts on its device.
			MonitorParty = nxCAPI3XEvt.MonitorParty;
			OtherParty = nxCAPI3XEvt.OtherParty;
			JObject tmpObj = new JObject();
			String strEvent = "";

			// The stored dial number and the other party are stripped of prefixes here. Branches
			// that read OtherParty straight from the control again rely on Send for stripping.
			if (strUsePrefix.Equals("Y")) 
			{
				DIAL_NUMBER = RemovePrefix(DIAL_NUMBER);
				OtherParty = RemovePrefix(OtherParty);
			}

            Logger.log(" CTI|CheckEvent|Evnt:" + nEvtKind);
			switch (nEvtKind) 
			{
				// Records the call id and the device of a call started on this device; nothing is
				// sent to the client.
				case cubeEK_ServiceInitated:
					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					ActiveDevice = MonitorParty;

					strEvent = "cubeEK_ServiceInitated";
					break;
				// An outgoing call left this device, and DIAL success is sent with the call id as
				// REC_KEY and the called party as TEL_NO.
				case cubeEK_Originated: 
					strEvent = "cubeEK_Originated  localConnState:" + nxCAPI3XEvt.LocalConnState + ", eventCause:" + nxCAPI3XEvt.EventCause
						+ ", otherPartyCause:" + nxCAPI3XEvt.OtherPartyCause + ", calledPartyCause:" + nxCAPI3XEvt.CalledPartyCause ;

					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					DIAL_NUMBER = nxCAPI3XEvt.CalledParty;
					ActiveDevice = MonitorParty;

					tmpObj.Add("CMD", DIAL);
					tmpObj.Add("RESULT_CD", "0");                    

                    // The timestamp is reduced by Util.GetNumericString, and the code takes its
                    // first 8 characters as the date and the rest as the time. A 14-digit value
                    // gives an 8-digit date and a 6-digit time, so it needs at least 8 characters.
                    TimeData = nxCAPI3XEvt.TimeStamp;
                    TimeData = Util.GetNumericString(TimeData);

                    // Recording date and time are taken only when no call is held, so a
                    // consultation leg does not replace the main call's values.
                    if (HeldFlag == 0)
                    {
                        REC_FILE_NAME = TimeData + EXT_NO;
                        REC_DATE = TimeData.Substring(0, 8);
                        REC_TIME = TimeData.Substring(8);
                        REC_FILE_NAME = CallRefId;
                    }

                    tmpObj.Add("REC_KEY", ActiveCallId);
					tmpObj.Add("EVT_TIME", TimeData.Substring(8));
					tmpObj.Add("TEL_NO", DIAL_NUMBER);
					Send(tmpObj);
					
					break;
				// The call is ringing or has been delivered. The call id and device are recorded
				// first, and they are what TransferComplete needs in the single-step case.
				case cubeEK_Delivered: 
					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					ActiveDevice = MonitorParty;

					// Completes a pending single-step transfer and returns early, so no RINGING or
					// DIALING and no event log line are produced.
					if (bSingleStepTransfer) //대리상담
					{
						TransferComplete();
						bSingleStepTransfer = false;
						return;
					}
					else
					{
                        UEI = nxCAPI3XEvt.uei;
                        UUI = nxCAPI3XEvt.uui;
                        callType = nxCAPI3XEvt.ctype;
                        String queueDN = nxCAPI3XEvt.queueDN;
                        strEvent = "cubeEK_Delivered (callType:" + nxCAPI3XEvt.ctype + ") CallId:" + ActiveCallId + ", Device:" + ActiveDevice + ", uei:" + nxCAPI3XEvt.uei + ", uui:" + nxCAPI3XEvt.uui + ", queueDN:" + queueDN;
                        TimeData = nxCAPI3XEvt.TimeStamp;
                        TimeData = Util.GetNumericString(TimeData);

                        //Inbound / Outbound / 3자통화 구분
                        if (!callType.Equals(CALL_TYPE_OUTBOUND)) //Not Outbound
                        {
                            // Incoming or consultation calls are reported as RINGING only when
                            // nothing is held. UEI is sent as MESSAGE and queueDN as QUEUE_DN, and
                            // for consultation calls UUI goes out as CUST_NO.
                            if (HeldFlag == 0)
                            {
                                OtherParty = nxCAPI3XEvt.OtherParty;
                                tmpObj.Add("CMD", "RINGING");
                                tmpObj.Add("CALL_TYPE", callType);
                                if (CALL_TYPE_CONSULT.Equals(callType)) //통화중 Consult발신전화
                                {
                                    tmpObj.Add("TEL_NO", OtherParty);
                                    tmpObj.Add("CUST_NO", UUI);
                                    tmpObj.Add("MESSAGE", UEI);
                                    tmpObj.Add("QUEUE_DN", queueDN);

                                }
                                else //Inbound
                                {
                                    tmpObj.Add("TEL_NO", OtherParty);
                                    tmpObj.Add("MESSAGE", UEI);
                                    tmpObj.Add("QUEUE_DN", queueDN);
                                }

                                tmpObj.Add("EVT_TIME", TimeData.Substring(8));
                                Send(tmpObj);
                            }
                        }
                        else //Outbound
                        {
                            // Outbound delivery produces DIALING with the call id as REC_KEY.
                            // DIAL_NUMBER is re-read here without the prefix stripping done
                            // earlier, and Send strips TEL_NO again.
                            if (HeldFlag == 0)
                            {
                                DIAL_NUMBER = nxCAPI3XEvt.OtherParty;
                                tmpObj.Add("CMD", "DIALING");
                                tmpObj.Add("CALL_TYPE", callType);
                                tmpObj.Add("EVT_TIME", TimeData.Substring(8));
                                //오토콜 건은 녹취키 생성 (자동콜 건에 대해서 통화시작/종료 시간이 같으면 시간으로 예측할 수 없으므로 CallRefId값으로 시작종료를 식별기능 부여 
                                tmpObj.Add("REC_KEY", nxCAPI3XEvt.CallRefID);
                                tmpObj.Add("TEL_NO", DIAL_NUMBER);
                                Send(tmpObj);
                            }
                        }
					}
					
					break;

				// The call is connected. Date and time are split from the timestamp as in
				// Originated, and EventTime keeps everything after the first two characters.
				case cubeEK_Established: 
					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					ActiveDevice = MonitorParty;

                    strEvent = "cubeEK_Established (callType:" + nxCAPI3XEvt.ctype + ") CallId:" + ActiveCallId + ", Device:" + ActiveDevice + ", uei:" + nxCAPI3XEvt.uei + ", uui:" + nxCAPI3XEvt.uui + ", EventCause" + nxCAPI3XEvt.EventCause;
                    TimeData = nxCAPI3XEvt.TimeStamp;
                    TimeData = Util.GetNumericString(TimeData);

                    REC_TIME = TimeData.Substring(8);
					EventTime = TimeData.Substring(2);
					REC_DATE = TimeData.Substring(0, 8);

                    // With nothing held this is the main call: ESTABLISHED goes out with the call
                    // id as REC_KEY, and that id becomes REC_FILE_NAME.
                    if (HeldFlag == 0)
                    {
                        tmpObj.Add("CMD", "ESTABLISHED");
                        REC_FILE_NAME = ActiveCallId; //CallRefId값을 녹취키로 사용
                        tmpObj.Add("REC_KEY", REC_FILE_NAME);
                        tmpObj.Add("EVT_DATE", REC_DATE);
                        tmpObj.Add("EXT_NO", EXT_NO);
                        tmpObj.Add("EVT_TIME", REC_TIME);
                        tmpObj.Add("TEL_NO", nxCAPI3XEvt.OtherParty);
                        tmpObj.Add("STATUS_CD", "");
                        Send(tmpObj);
                    }
                    else //Consult 수신
                    {
                        // With a held call this is the consultation leg. CONSULT reuses the main
                        // call's REC_FILE_NAME and sends EventCause as STATUS_CD.
                        tmpObj.Add("CMD", CONSULT); 
                        tmpObj.Add("RESULT_CD", "0");
                        tmpObj.Add("REC_KEY", REC_FILE_NAME);
                        tmpObj.Add("EVT_TIME", REC_TIME);
						tmpObj.Add("TEL_NO", nxCAPI3XEvt.OtherParty);
                        tmpObj.Add("STATUS_CD", nxCAPI3XEvt.EventCause); //Consult 상태코드화 미흡으로 교체(EventCause)
                        Send(tmpObj);
                    }
					break;

				case cubeEK_OtherWork:
					strEvent = "cubeEK_OtherWork";
					break;

				// Records which call and device are held. ConsulationCall, TransferComplete,
				// ConferenceComplete and the reconnect requests rely on these values.
				case cubeEK_Held:
					// 대기
					HeldFlag = 1;
					HeldCallId = nxCAPI3XEvt.CallRefID;
					HeldDevice = nxCAPI3XEvt.MonitorParty;

                    strEvent = "cubeEK_Held (callType:" + nxCAPI3XEvt.ctype + ") HeldCallId:" + HeldCallId + ", HeldDevice:" + HeldDevice;
                    Send("HELD", "0");
					break;

				// The held call becomes the active call again. HeldFlag is cleared only when the
				// monitored party equals the other party in this event, so a retrieve that does
				// not meet this keeps the consultation state.
				case cubeEK_Retrieved: 
					// 대기복귀
					CallRefId = HeldCallId;
					ActiveCallId = HeldCallId;
					ActiveDevice = HeldDevice;
					if(nxCAPI3XEvt.MonitorParty.Equals(nxCAPI3XEvt.OtherParty)) 
					{
						HeldFlag = 0;
					}

					strEvent = "cubeEK_Retrieved";
					Send(UNHOLD, "0");
					break;

				// Reports TRANSFER with the event's call id. When this agent left the call, ACW
				// status is requested and HeldFlag is cleared; otherwise the remaining call
				// becomes the active one.
				case cubeEK_Transferred: 
					strEvent = "cubeEK_Transferred";
					
					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;

					REC_FILE_NAME = nxCAPI3XEvt.cnid;
					TimeData = nxCAPI3XEvt.TimeStamp;
					TimeData = Util.GetNumericString(TimeData);
					tmpObj.Add("CMD", TRANSFER);
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("REC_KEY", ActiveCallId);
					tmpObj.Add("EVT_TIME", TimeData.Substring(8));

					//Codit는 자신의 ID가 release되면 1이 넘어오며 3자통화중 ThirdParty가 release되면 2가 넘어옴.
					if ("1".Equals(nxCAPI3XEvt.ThirdPartyCause))
					{
						HeldFlag = 0;
						SetAgentStatus(nACWCode, 0); //후처리 자동처리
					}
					else
					{
						ActiveCallId = nxCAPI3XEvt.CallRefID;
						ActiveDevice = nxCAPI3XEvt.MonitorParty;
					}
					Send(tmpObj);
					break;

				// The merged conference call becomes the active call and the recording key. The
				// hold state ends because both legs are now one call.
				case cubeEK_Conferenced: 
					strEvent = "cubeEK_Conferenced";
					CallRefId = nxCAPI3XEvt.CallRefID;
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					ActiveDevice = nxCAPI3XEvt.MonitorParty;

                    REC_FILE_NAME = ActiveCallId;

					TimeData = nxCAPI3XEvt.TimeStamp;
					TimeData = Util.GetNumericString(TimeData);
					tmpObj.Add("CMD", CONFERENCE);
					tmpObj.Add("REC_KEY", REC_FILE_NAME);
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("EVT_TIME", TimeData.Substring(8));

					HeldFlag = 0;
					Send(tmpObj);
					break;

				// A connection was cleared. The message type depends on CONSULTCANCEL, and
				// AGENT_HANGUP tells whether HangUp started it. That flag is reset only after the
				// message is built.
				case cubeEK_ConnectionCleared: 
					strEvent = "cubeEK_ConnectionCleared";

					TimeData = nxCAPI3XEvt.TimeStamp;
					TimeData = Util.GetNumericString(TimeData);

					if (CONSULTCANCEL == 1)//CTI_컨설팅취소
					{
						tmpObj.Add("CMD", "CONSULTCANCEL");
						CONSULTCANCEL = 0;
						//CTI장애로 인해 consultation delivery 정보를 받지 못한채 retrieve요청 시 장애 발생
						if (nxCAPI3XEvt.CallRefID != HeldCallId && !HeldDevice.Equals(""))
						{
							// When the cleared call is not the held one and a held device is
							// known, the code waits 2.5 seconds and retrieves the held call
							// itself. The wait blocks event handling for that time.
							System.Threading.Thread.Sleep(2500);
							RetrieveCall();
						}
					}
                    else
                    {
                        SetAgentStatus(nACWCode, 0); //후처리 자동처리
                        tmpObj.Add("CMD", "RELEASED"); 
                    }

					tmpObj.Add("TEL_NO", nxCAPI3XEvt.OtherParty);
					tmpObj.Add("AGENT_HANGUP", AGENT_HANGUP);
					tmpObj.Add("EVT_TIME", TimeData.Substring(8));
                    Send(tmpObj);
                    
					AGENT_HANGUP = "0";
					break;

				// The whole call ended. With nothing held the event's call becomes active, and the
				// ACW status is requested unless the local connection state is cubeES_Connect.
				// With a held call the held leg becomes active and the hold state ends. RELEASED
				// "0" is sent in both cases.
				case cubeEK_CallCleared: 
					strEvent = "cubeEK_CallCleared";

					if (HeldFlag == 0) 
					{
						CallRefId = nxCAPI3XEvt.CallRefID;
						ActiveCallId = nxCAPI3XEvt.CallRefID;
						ActiveDevice = MonitorParty;
                        if (cubeES_Connect.Equals(nxCAPI3XEvt.LocalConnState)) //LocalConnState (1-initialize/2-start/3-setup-/4-Hold/5-Queued/6-Fail)
                        {
                        }
                        else
                        {
                            SetAgentStatus(nACWCode, 0);
                        }

					}
					else
					{
						ActiveCallId = HeldCallId;
						ActiveDevice = HeldDevice;
						HeldFlag = 0;
					}

					Send("RELEASED", "0");
					break;

				// The call attempt failed. A pending single-step transfer is dropped. Without a
				// held call the connection is cleared; with one, the held call is reconnected so
				// the agent returns to the original call.
				case cubeEK_Failed: 
					strEvent = "cubeEK_Failed";
                    bSingleStepTransfer = false;
                    if (HeldFlag == 0)
                    {
                        iGateId = nxCAPI3X.GateId;
                        nxCAPI3X.nxcapiclearconnection(iGateId, iInvokeId, System.Convert.ToInt32(CallRefId), MonitorParty, "");
                        iInvokeId++;
                    }
                    else
                    {
                        iGateId = nxCAPI3X.GateId;
                        nxCAPI3X.nxcapireconnectcall(iGateId, iInvokeId, System.Convert.ToInt32(ActiveCallId), "", System.Convert.ToInt32(HeldCallId), MonitorParty, "");
                        iInvokeId++;
                    }
					break;

				// Login succeeded. The status is then set from LOGIN_READY: 0 gives Not Ready with
				// reason 1, 1 gives Ready, 99 leaves the status alone, and any other value gives
				// Not Ready with that value as the reason. INITCTI success is sent after the
				// status request.
				case cubeEK_LoggedOn: 
                    if( nLoginReady == 0 ) {
                        //전화의 경우 Not Ready -> Ready반대로 전환 
                        SetAgentStatus(AGENT_NOTREADY, 1); //not ready 후처리 코드 1번 
                    } else if( nLoginReady == 1) {
                        SetAgentStatus(AGENT_READY, 0); //ready
                    } else { //2 ~ 4 not ready 코드 
                        if (nLoginReady != 99) //99 은 그대로 두기위한 설정
                            SetAgentStatus(AGENT_NOTREADY, nLoginReady); //not ready 후처리 코드 2~4번 
                    }

                    
					strEvent = "cubeEK_LoggedOn";
                    tmpObj.Add("CMD", INITCTI);
                    tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("STATUS_CD", LOGIN_ST);
					tmpObj.Add("MESSAGE", "성공");
					Send(tmpObj);
					break;

				// The client receives the same LOGOUT "0" reply that the Logout command sends.
				case cubeEK_LoggedOff: 
					//CTI Stop
					strEvent = "cubeEK_LoggedOff";

                    Send(LOGOUT, "0");
					break;

				case cubeEK_Ready: 
					strEvent = "cubeEK_Ready";
                    tmpObj.Add("CMD", READY);
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("STATUS_CD", READY_ST);
					Send(tmpObj);
					break;

				// REASON is the control's reason code, and STATUS_CD prefixes it with "210" as in
				// AgentNotReady.
				case cubeEK_NotReady: 
					strEvent = "cubeEK_NotReady";
					tmpObj.Add("CMD", NOTREADY);
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("REASON", nxCAPI3XEvt.reasoncode);
					tmpObj.Add("STATUS_CD", "210" + nxCAPI3XEvt.reasoncode);
					Send(tmpObj);
					break;

				// HeldFlag is also cleared here, so the next call starts with no held leg even
				// when the consultation events before it were incomplete.
				case cubeEK_AfterCallWork: 
					strEvent = "cubeEK_AfterCallWork";
                    HeldFlag = 0; //consult 중간 이벤트 미수신으로 인한 문제로 재조정.
					tmpObj.Add("CMD", "ACW");
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("STATUS_CD", ACW_ST);
					Send(tmpObj);
					break;

				// The IVR password check answered with its result in uei. CONSULTCANCEL is set, so
				// the next ConnectionCleared is reported as CONSULTCANCEL rather than RELEASED.
				case cubeEK_PwdConfirm:
					CONSULTCANCEL = 1;
					UEI = nxCAPI3XEvt.uei;
					strEvent = "cubeEK_PwdConfirm";
					tmpObj.Add("CMD", IVRAUTH);
					tmpObj.Add("RESULT_CD", "0");
					tmpObj.Add("MESSAGE", UEI);
					tmpObj.Add("EVT_TIME", System.DateTime.Now.ToString("yyyyMMdd HHmmss"));
					Send(tmpObj);

					break;

				case cubeEK_CCSEDown:
					strEvent = "cubeEK_CCSEDown";
					Send("DISCONN", "0", strEvent); //CTI 다운 감지로 새로운 명령어 생성
					break;
				// Any other event kind only moves the active call id to the event's call and the
				// active device to its called party, without a client message.
				default:
					ActiveCallId = nxCAPI3XEvt.CallRefID;
					ActiveDevice = nxCAPI3XEvt.CalledParty;
					strEvent = nEvtKind+"";
					break;
			}
            Logger.log("Event :: " + strEvent);
		}
        
        // 최초 소켓이 연결되고 나서 실행되는 함수 
        private void NewSessionConnected(WebSocketSession oSession)
        {
            // Accepts a connection and makes it the only target of Send.
            Logger.log("New Session Connected! Connected Session Total Count ::: " + m_ServerSocket.SessionCount);
            // A session with a set Origin that differs from the configured ORIGIN is closed before
            // it is stored. A session without an Origin header is accepted.
            if (oSession.Origin != null && !oSession.Origin.Equals(strOrigin)) //CRM 페이지가 아닌 웹페이지는 거부
            {
                Logger.log("Origin Refused :: " + oSession.Origin);
                oSession.Close();
                return;
            }
            m_Session = oSession;
        }

        /// <summary>
        /// Closes the session that ended but leaves m_Session as it was.
        /// </summary>
        private void SessionClosed(WebSocketSession oSession, CloseReason value)
        {
            Logger.log("Client Disconnected! Connected Session Total Count ::: " + m_ServerSocket.SessionCount);
            oSession.Close();
        }

        /// <summary>
        /// Commands run synchronously inside this callback, so the sleeps in the handlers (500 ms
        /// in test mode, one second in Logout) hold up this message's processing.
        /// </summary>
        private void NewMessageReceived(WebSocketSession oSession, string message)
        {
            Logger.log("Connected Session Count : " + m_ServerSocket.SessionCount);
            ParseCommand(oSession, message);
        }
		
	}
}
