using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using XmlSigner.Core;
using Xunit;

namespace XmlSigner.Tests
{
    public class PortManagerTests
    {
        [Fact]
        public void PortsOfTheRange_AndRegistrationThroughPort1235()
        {
            TestEnvironment.EnsureHttps1235();
            var taken = new TcpListener(IPAddress.Any, Configuration.PortRangeStart);
            taken.Start();
            try
            {
                Assert.True(PortManager.ProcessPortRegistration("PortManagerTest"));
                Assert.True(PortManager.StartNewLocalInstance(out var port));
                var otherThreadSeesRunning = Task.Run(() => PortManager.AlreadyRunning()).Result;

                Assert.Equal(Configuration.PortRangeStart + 1, port);
                Assert.True(otherThreadSeesRunning);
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
