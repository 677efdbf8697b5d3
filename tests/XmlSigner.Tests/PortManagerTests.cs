/*
 * Exercises PortManager's choice of a port from the configured range and the registration of
 * session ids on port 1235. PortStartedInAnotherSession plays a second session: its own thread
 * holds the global mutex for port 1235, and a host is opened there. The test holds the first port
 * of the range with a TcpListener, so both starts have to take the next port. PortManager.Close
 * runs in finally blocks so that later starts find the ports free.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using XmlSigner.Core;
using Xunit;

namespace XmlSigner.Tests
{
    public class PortManagerTests
    {
        /// <summary>
        /// Main's start with discoverPort in a session where another session has port 1235 (its thread holds
        /// the port's global mutex): the registered port and the port that Main then starts are the same
        /// </summary>
        private static int PortStartedInAnotherSession()
        {
            // The mutex name joins the assembly's GuidAttribute value with the port, and the
            // Global prefix makes it visible to all sessions.
            var guid = ((GuidAttribute)typeof(PortManager).Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
            var held = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var otherSession = new Thread(() =>
            {
                using (var mutex = new Mutex(false, "Global\\" + guid + "_port_1235"))
                {
                    // A mutex belongs to the thread that took it, so ReleaseMutex must run on this
                    // thread. The thread waits on release so it keeps holding the mutex until the
                    // finally block sets release.
                    mutex.WaitOne();
                    held.Set();
                    release.WaitOne();
                    mutex.ReleaseMutex();
                }
            });
            otherSession.Start();
            held.WaitOne();
            var host1235 = TestEnvironment.OpenHost("https://localhost:1235/");
            try
            {
                Assert.True(PortManager.ProcessPortRegistration("OtherSession"));
                Assert.True(PortManager.StartNewLocalInstance(out var port));
                // The 1235 host answers getPort for the id registered here, asked for in lower
                // case, with the port just started.
                Assert.Equal("{\"port\":" + port + "}", TestEnvironment.Client().GetStringAsync("https://localhost:1235/getPort?id=othersession").Result);
                return port;
            }
            finally
            {
                // PortManager and the host close before the other thread gives up the mutex. Join
                // then waits for that release, so the next start does not find the mutex held.
                PortManager.Close();
                host1235.Close();
                release.Set();
                otherSession.Join();
            }
        }

        [Fact]
        public void PortsOfTheRange_AndRegistrationThroughPort1235()
        {
            TestEnvironment.EnsureHttps1235();
            var taken = new TcpListener(IPAddress.Any, Configuration.PortRangeStart);
            taken.Start();
            try
            {
                // With the range's first port taken, the other session gets PortRangeStart + 1.
                // Its Close frees that port, so this session's start below lands on the same port.
                Assert.Equal(Configuration.PortRangeStart + 1, PortStartedInAnotherSession());
                Assert.True(PortManager.ProcessPortRegistration("PortManagerTest"));
                Assert.True(PortManager.StartNewLocalInstance(out var port));
                var otherThreadSeesRunning = Task.Run(() => PortManager.AlreadyRunning()).Result;

                Assert.Equal(Configuration.PortRangeStart + 1, port);
                Assert.True(otherThreadSeesRunning);
                // No other thread holds the 1235 mutex now, so this session serves getPort itself.
                Assert.True(PortManager.IamPort1235Session);
                Assert.Equal("{\"port\":1235}", TestEnvironment.Client().GetStringAsync("https://localhost:1235/getPort?id=portmanagertest").Result);
                Assert.Equal("{\"port\":-1}", TestEnvironment.Client().GetStringAsync("https://localhost:1235/getPort?id=other").Result);
            }
            finally
            {
                taken.Stop();
                PortManager.Close();
            }
        }
    }
}
