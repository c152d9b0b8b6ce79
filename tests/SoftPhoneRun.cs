using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace SoftPhone.Tests
{
    // Starts the built SoftPhone.exe as its user does (mono, under an Xvfb of its own) from a folder of its
    // own, with the shipped config.ini and the test's settings, and the CTI server stand-in on 127.0.0.1;
    // then talks to it as the web page does. Disposing ends what it started, by process id.
    public class SoftPhoneRun : IDisposable
    {
        public const int WEBSOCKET_PORT = 8181;
        public const int CTI_PORT = 19709;

        /// <summary>
        /// A fresh folder per run keeps runs and their leftovers apart; Dispose deletes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "softphone-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_Xvfb;
        private readonly Process m_CTI;
        private readonly Process m_SoftPhone;
        private WebSocket m_Socket;
        private readonly BlockingCollection<JObject> m_Messages = new BlockingCollection<JObject>();

        // settings: "KEY=VALUE" lines that replace those of the shipped config.ini ("KEY=" drops the key).
        public SoftPhoneRun(params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Folder);
            // SoftPhone starts from Folder, so the assemblies it loads must be there; its
            // config.ini and Logs then live in Folder, not in bin.
            foreach (string name in new[] { "SoftPhone.exe", "AxNXCAPI3XLib.dll", "SuperWebSocket.dll", "websocket-sharp.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(Folder, name));
            // These are appended after the caller's settings, and the first setting with a
            // matching key wins, so a caller's PORT_01 takes precedence.
            settings = settings.Concat(new[] { "PORT_01=" + CTI_PORT, "PORT_02=" + CTI_PORT }).ToArray();
            // A setting for a key missing from the shipped file is never added. Every line ending
            // in "=" is dropped, including shipped lines with an empty value: "LOG=" turns "LOG=1"
            // into "LOG=", which is then removed.
            File.WriteAllLines(Path.Combine(Folder, "config.ini"), File.ReadAllLines(Path.Combine(bin, "config.ini"))
                .Select(line => settings.FirstOrDefault(s => line.StartsWith(s.Split('=')[0] + "=")) ?? line)
                .Where(line => !line.EndsWith("=")));

            // -displayfd 1 makes Xvfb pick a free display and print its number, so runs never
            // share a display. exec makes the process id Xvfb's own, which Dispose kills.
            m_Xvfb = Start("exec Xvfb -displayfd 1 -nolisten tcp 2>/dev/null", bin, null);
            string display = ":" + m_Xvfb.StandardOutput.ReadLine();
            m_CTI = Start("exec mono CTIServer.exe " + CTI_PORT + " > " + Folder + "/cti.out", bin, null);
            m_SoftPhone = Start("exec mono SoftPhone.exe > softphone.out 2>&1", Folder, display);
            try
            {
                WaitForPort(CTI_PORT, true);
                Connect();
            }
            catch
            {
                // A constructor that throws is never disposed by its caller, so the started
                // processes are ended here.
                Dispose();
                throw;
            }
        }

        private static Process Start(string command, string folder, string display)
        {
            // The command goes inside double quotes, so it must hold none.
            ProcessStartInfo info = new ProcessStartInfo("sh", "-c \"" + command + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (display != null) info.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(info);
        }

        private static void WaitForPort(int port, bool open)
        {
            // Polls every 200 ms for up to 30 s.
            for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
            {
                bool listening;
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    listening = true;
                }
                catch (SocketException)
                {
                    listening = false;
                }
                // With open false this waits until SoftPhone has released its port, so the next
                // run can bind 8181 again.
                if (listening == open) return;
                Assert.True(DateTime.Now < end, "port " + port + (open ? " never listened" : " never closed"));
            }
        }

        // Connects as the web page does, once SoftPhone listens.
        public void Connect()
        {
            WaitForPort(WEBSOCKET_PORT, true);
            m_Socket = new WebSocket("ws://127.0.0.1:" + WEBSOCKET_PORT + "/");
            m_Socket.Log.Output = (data, file) => { };
            // Messages arrive on websocket-sharp's thread and are queued in order for Next.
            m_Socket.OnMessage += (sender, e) => m_Messages.Add(JObject.Parse(e.Data));
            m_Socket.Connect();
            Assert.Equal(WebSocketState.Open, m_Socket.ReadyState);
        }

        public void Send(object command)
        {
            // A string goes out as is, so a test can send text that is not valid JSON.
            m_Socket.Send(command as string ?? JsonConvert.SerializeObject(command));
        }

        // The next message that SoftPhone sends.
        public JObject Next()
        {
            JObject message;
            Assert.True(m_Messages.TryTake(out message, 10000), "no message from SoftPhone");
            return message;
        }

        // The next message of that CMD, passing over the others.
        public JObject Expect(string cmd)
        {
            JObject message;
            // Skipped messages are gone; a later Expect cannot find them.
            while ((string)(message = Next())["CMD"] != cmd) { }
            return message;
        }

        // The far side, typed on the CTI stand-in's console.
        public void Far(string line)
        {
            m_CTI.StandardInput.WriteLine(line);
        }

        public void StopCTI()
        {
            m_CTI.StandardInput.Close();
        }

        public string CTIOutput()
        {
            return File.ReadAllText(Path.Combine(Folder, "cti.out"));
        }

        public string Log(string prefix)
        {
            // Throws when SoftPhone has written no Logs folder. The files are joined in the order
            // GetFiles returns them, which is not guaranteed to be sorted.
            string[] files = Directory.GetFiles(Path.Combine(Folder, "Logs"), prefix + "*.log");
            return string.Concat(files.Select(File.ReadAllText));
        }

        public void Login()
        {
            Send(new { CMD = "INITCTI", CTI_USER_ID = "1001", USER_ID = "7", EXT_NO = "6001" });
            Expect("INITCTI");
            Expect("READY");
        }

        // A call from the far side, answered by the agent.
        public JObject Answered(string number)
        {
            // UEI "uei", UUI "uui", queue DN 7002.
            Far("call " + number + " uei uui 7002");
            Expect("RINGING");
            Send(new { CMD = "ANSWER" });
            return Expect("ESTABLISHED");
        }

        public void Dispose()
        {
            if (m_Socket != null) m_Socket.Close();
            // SoftPhone, and one that restarted itself, end with their X display.
            Process.Start("kill", m_Xvfb.Id.ToString()).WaitForExit();
            StopCTI();
            foreach (Process process in new[] { m_SoftPhone, m_CTI, m_Xvfb })
            {
                // Each ends by itself; one that doesn't is killed (it may still end in between).
                try { if (!process.WaitForExit(5000)) process.Kill(); }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
                // After a Kill, this waits until the process is gone before the port check and the
                // folder's deletion.
                process.WaitForExit();
            }
            WaitForPort(WEBSOCKET_PORT, false);
            Directory.Delete(Folder, true);
        }
    }
}
