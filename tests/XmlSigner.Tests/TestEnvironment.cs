using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XmlSigner.Tests
{
    /// <summary>
    /// Test data and set-up shared by the tests: certificates, the user's store, https on port 1235, free ports
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(Path.Combine(BaseDirectory, "Certificates", name + ".pfx"), "test",
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Puts the two RSA test certificates with their keys into the current user's personal store
        /// (Mono's X509Store.Add keeps no key: certmgr does)
        /// </summary>
        public static X509Certificate2[] InstallSigningCertificates()
        {
            foreach (var name in new[] { "rsa1", "rsa2" })
            {
                Run("certmgr", "-add -c -p test My " + Path.Combine(BaseDirectory, "Certificates", name + ".pfx"),
                    startInfo => startInfo.RedirectStandardOutput = true).WaitForExit();
            }
            return new[] { Load("rsa1"), Load("rsa2") };
        }

        /// <summary>
        /// Makes the localhost certificate of port 1235 with the project's script, or a new one where Mono cannot load its key
        /// </summary>
        public static void EnsureHttps1235()
        {
            Run("bash", Path.Combine(BaseDirectory, "https-cert.sh") + " 1235").WaitForExit();
        }

        public static Process Run(string fileName, string arguments, Action<ProcessStartInfo> setUp = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            setUp?.Invoke(startInfo);
            return Process.Start(startInfo);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped at once
            // so the caller can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Opens the service host as Program.Main does: on a thread with no synchronization context
        /// </summary>
        public static CORSEnabledServiceHost OpenHost(string address, Action<CORSEnabledServiceHost> setUp = null)
        {
            var previous = SynchronizationContext.Current;
            // Cleared so that the host captures no synchronization context when it opens; the
            // previous context is put back in finally, even if Open throws.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var host = new CORSEnabledServiceHost(typeof(SignService), typeof(ISignService), new Uri(address));
                setUp?.Invoke(host);
                host.Open();
                return host;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static HttpClient Client()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }
    }
}
