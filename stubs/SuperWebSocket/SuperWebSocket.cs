// Replacement for SuperWebSocket / SuperSocket (not served by NuGet): only the members that
// SoftPhone's WebSocketServerDaemon calls. The WebSocket protocol is handed on to websocket-sharp.
using System;
using System.Net;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketEngine;
using WebSocketSharp;
using Sharp = WebSocketSharp.Server;

namespace SuperSocket.SocketBase
{
    public delegate void SessionEventHandler<TSession>(TSession session);
    public delegate void SessionEventHandler<TSession, TParam>(TSession session, TParam value);

    public enum CloseReason { ClientClosing }

    public enum SocketMode { Tcp, Async }
}

namespace SuperSocket.SocketBase.Config
{
    public class RootConfig
    {
    }

    public class ServerConfig
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public SocketMode Mode { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    public class SocketServerFactory
    {
        public static readonly SocketServerFactory Instance = new SocketServerFactory();
    }
}

namespace SuperWebSocket
{
    public class WebSocketServer
    {
        private Sharp.WebSocketServer m_Server;

        public event SessionEventHandler<WebSocketSession> NewSessionConnected;
        public event SessionEventHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionEventHandler<WebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Setup here ignores the root config, the factory and Mode and always returns true;
        /// IPAddress.Parse throws on the Ip "Any", which SuperSocket accepts as every address.
        /// </summary>
        public bool Setup(RootConfig rootConfig, ServerConfig config, SocketServerFactory factory)
        {
            m_Server = new Sharp.WebSocketServer(IPAddress.Parse(config.Ip), config.Port);
            m_Server.AddWebSocketService<WebSocketSession>("/", session => session.Server = this);
            return true;
        }

        public int SessionCount
        {
            get { return m_Server.WebSocketServices["/"].Sessions.Count; }
        }

        public bool Start()
        {
            try
            {
                m_Server.Start();
                return m_Server.IsListening;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Stop()
        {
            m_Server.Stop();
        }

        // An exception thrown by a handler must not stop the server.
        internal void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }

        internal void OnOpen(WebSocketSession session)
        {
            if (NewSessionConnected != null) Raise(() => NewSessionConnected(session));
        }

        internal void OnMessage(WebSocketSession session, string message)
        {
            if (NewMessageReceived != null) Raise(() => NewMessageReceived(session, message));
        }

        internal void OnClose(WebSocketSession session)
        {
            // Every close reports ClientClosing in this stub, whatever ended the session, unlike
            // SuperSocket, which passes the actual reason.
            if (SessionClosed != null) Raise(() => SessionClosed(session, CloseReason.ClientClosing));
        }
    }

    public class WebSocketSession : Sharp.WebSocketBehavior
    {
        internal WebSocketServer Server;

        public string Origin
        {
            get { return Context.Origin; }
        }

        public void SendResponse(string message)
        {
            if (State == WebSocketState.Open) Send(message);
        }

        public void Close()
        {
            if (State == WebSocketState.Open) Context.WebSocket.Close();
        }

        protected override void OnOpen()
        {
            Server.OnOpen(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are dropped here, while SuperWebSocket raises NewDataReceived for
            // them.
            if (e.IsText) Server.OnMessage(this, e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Server.OnClose(this);
        }
    }
}
