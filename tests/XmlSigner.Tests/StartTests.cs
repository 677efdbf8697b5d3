/*
 * Starts XmlSigner.exe under mono as a separate process and checks it from outside. It talks to
 * the process over HTTPS on port 1235, presses keys in its windows with xdotool and reads its log.
 * Each test instance has its own temporary folder, which Start uses as Mono's registry path and as
 * XDG data home, so the settings and the log of one test do not reach another. Get retries and
 * Press waits, because the server and the windows come up some time after the process starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace XmlSigner.Tests
{
    /// <summary>
    /// XmlSigner.exe started as the user starts it, with its own registry settings
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private Process Start(string settings, string arguments = "")
        {
            TestEnvironment.EnsureHttps1235();
            // Mono's file-based registry keeps a key's values in values.xml inside the key's
            // folder. settings is a run of value elements made by Setting.
            var key = Directory.CreateDirectory(Path.Combine(folder, "LocalMachine/software/xmlsigner")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>" + settings + "</values>");
            return TestEnvironment.Run("mono", Path.Combine(TestEnvironment.BaseDirectory, "XmlSigner.exe") + " " + arguments, startInfo =>
            {
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
                startInfo.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            });
        }

        private static string Setting(string name, int value)
        {
            return string.Format("<value name=\"{0}\" type=\"int\">{1}</value>", name, value);
        }

        /// <summary>
        /// Waits for the window of that title to be shown and presses the key in it. xdotool may end
        /// with an X error once the key has closed the window, so only its time-out counts.
        /// </summary>
        private static void Press(string title, string key)
        {
            // The ^ and $ anchors match only a window with exactly this title, and timeout stops
            // xdotool after 60 seconds.
            var xdotool = TestEnvironment.Run("timeout", "60 xdotool search --sync --onlyvisible --name \"^" + title + "$\" windowfocus --sync key " + key);
            xdotool.WaitForExit();
            // timeout exits with 124 when it had to stop the command, that is when the window
            // never appeared.
            Assert.NotEqual(124, xdotool.ExitCode);
        }

        /// <summary>
        /// Asks port 1235 until it answers, and the answer expected if one is given
        /// </summary>
        private static string Get(string path, string expected = null)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    var answer = TestEnvironment.Client().GetStringAsync("https://localhost:1235/" + path).Result;
                    // After 100 tries, about 20 seconds at 200 ms, the last answer is returned
                    // even if it differs, so the caller's assert reports it. The when filter
                    // likewise lets the 101st failure propagate.
                    if (expected == null || answer == expected || i >= 100)
                    {
                        return answer;
                    }
                }
                catch (AggregateException) when (i < 100)
                {
                }
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void DiscoverPortArgument_OpensPort1235AndRegistersTheId()
        {
            var process = Start(Setting("SinglePortInstallation", 0) + Setting("PortRangeFrom", 47130) + Setting("PortRangeTo", 47140),
                "xmlsigner://discoverPort?randomId=StartTest");
            try
            {
                // getPort answers 1235 for the id given in the start argument, asked for in lower
                // case, and -1 for any other id.
                Assert.Equal("{\"port\":1235}", Get("getPort?id=starttest", "{\"port\":1235}"));
                Assert.Equal("{\"port\":-1}", Get("getPort?id=other"));
            }
            finally
            {
                // The process keeps running after the checks, so it is killed and reaped in
                // finally, even when an assert fails.
                process.Kill();
                process.WaitForExit();
            }
        }

        [Fact]
        public void ShutdownAfterEachSignature_ExitsAfterTheAnswer()
        {
            var process = Start(Setting("ShutdownAfterEachSignature", 1));
            // Asked only to wait until the process serves port 1235 before the post.
            Get("getVersion");
            var answer = TestEnvironment.Client().PostAsync("https://localhost:1235/signNoDialog", new System.Net.Http.StringContent("<doc/>"));

            // Escape closes the certificate window. The post still gets an OK status, and the
            // process then ends by itself.
            Press(CustomApplicationContext.NameAndVersion, "Escape");

            Assert.Equal(HttpStatusCode.OK, answer.Result.StatusCode);
            Assert.True(process.WaitForExit(30000));
        }

        [Fact]
        public void WrongConfiguration_ShowsItsErrorAndEnds()
        {
            var process = Start(Setting("SinglePortInstallation", 1) + Setting("PortRangeFrom", 47130) + Setting("PortRangeTo", 47140));

            Press("XmlSigner - error", "Return");

            Assert.True(process.WaitForExit(30000));
            // The configuration error is shown and the process ends, but nothing is logged as
            // FATAL.
            Assert.DoesNotContain("FATAL", File.ReadAllText(Path.Combine(folder, "XmlSigner/XmlSigner.log")));
        }

        /// <summary>
        /// The script replaces a key kept from before that Mono's HttpListener cannot serve: loaded as the
        /// listener loads it, such a key leaves the certificate without its private key
        /// </summary>
        [Fact]
        public void HttpsCertScript_ReplacesAKeyThatMonoCannotServe()
        {
            var listener = Directory.CreateDirectory(Path.Combine(folder, ".config/.mono/httplistener")).FullName;
            // The short-key pair plays a key already kept in the listener's folder for port 1235
            // before the script runs.
            File.Copy(Path.Combine(TestEnvironment.BaseDirectory, "Certificates", "short-key.cer"), Path.Combine(listener, "1235.cer"));
            File.Copy(Path.Combine(TestEnvironment.BaseDirectory, "Certificates", "short-key.pvk"), Path.Combine(listener, "1235.pvk"));

            TestEnvironment.Run("bash", Path.Combine(TestEnvironment.BaseDirectory, "https-cert.sh"),
                startInfo => startInfo.EnvironmentVariables["HOME"] = folder).WaitForExit();

            // The .pvk is loaded through Mono.Security's PrivateKey, reached by reflection. Its
            // RSA key is attached to the certificate, and HasPrivateKey shows that the script left
            // a usable pair.
            var key = Type.GetType("Mono.Security.Authenticode.PrivateKey, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756")
                .GetMethod("CreateFromFile", new[] { typeof(string) }).Invoke(null, new object[] { Path.Combine(listener, "1235.pvk") });
            var certificate = new X509Certificate2(Path.Combine(listener, "1235.cer"))
                .CopyWithPrivateKey((RSA)key.GetType().GetProperty("RSA").GetValue(key));
            Assert.True(certificate.HasPrivateKey);
        }

        [Fact]
        public void FatalError_IsLoggedByLog4net()
        {
            // Holding port 1235 makes the start fail, so the process shows the error window and
            // logs the failure as FATAL.
            var taken = new TcpListener(IPAddress.Any, 1235);
            taken.Start();
            try
            {
                var process = Start("");
                Press("XmlSigner - error", "Return");
                Assert.True(process.WaitForExit(30000));
            }
            finally
            {
                taken.Stop();
            }

            Assert.Contains("FATAL XmlSigner.Program - Address already in use", File.ReadAllText(Path.Combine(folder, "XmlSigner/XmlSigner.log")));
        }
    }
}
