/*
 * Drives the whole program over HTTP. ProgramFixture opens the service on a free local port and
 * runs CustomApplicationContext on an STA thread, and every test in the class shares both. A
 * signing test posts a document without waiting for the answer. OnForm polls for the visible
 * certificate window and acts on it through Invoke, and only then does the test read the answer.
 * Choices made in one test affect the list order that later signings see.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace XmlSigner.Tests
{
    /// <summary>
    /// The program as Main joins it: CustomApplicationContext on its UI thread and the service on a local port
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public readonly string Address = string.Format("http://localhost:{0}/", TestEnvironment.FreePort());
        public readonly X509Certificate2[] Certificates = TestEnvironment.InstallSigningCertificates();
        public readonly CustomApplicationContext Context;
        private readonly CORSEnabledServiceHost host;

        public ProgramFixture()
        {
            host = TestEnvironment.OpenHost(Address);
            var started = new ManualResetEvent(false);
            var uiThread = new Thread(() =>
            {
                // The context is built on the UI thread so that its controls belong to that
                // thread. Current is read only after started is set, that is after the constructor
                // has returned.
                var context = new CustomApplicationContext();
                started.Set();
                Application.Run(context);
            });
            // Windows Forms needs a single-threaded apartment, and IsBackground lets the test
            // process end while the message loop still runs.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            started.WaitOne();
            Context = CustomApplicationContext.Current;
        }

        public void Dispose()
        {
            host.Close();
            // ExitThread has to run on the UI thread, so it is sent there; Send blocks until the
            // loop has handled it.
            CustomApplicationContext.SyncContext.Send(_ => Application.ExitThread(), null);
        }
    }

    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ProgramTests(ProgramFixture program)
        {
            this.program = program;
        }

        private Task<string> Post(string path, string xml)
        {
            // The continuation blocks on Result, so a failed request shows up as an exception when
            // the test reads the returned task.
            return TestEnvironment.Client().PostAsync(program.Address + path, new StringContent(xml, Encoding.UTF8, "application/xml"))
                .ContinueWith(response => response.Result.Content.ReadAsStringAsync().Result);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // The search looks into child panels too; indexing throws if no control has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Waits for the certificate window to list the certificates, hands it to the action on its own thread
        /// and answers the thumbprints it lists
        /// </summary>
        private static string[] OnForm(Action<CertificateBackgroundForm, ListView> action)
        {
            // Up to 300 tries with 100 ms sleeps, about 30 seconds, before giving up.
            for (var i = 0; i < 300; i++)
            {
                string[] listed = null;
                var form = Application.OpenForms.OfType<CertificateBackgroundForm>().FirstOrDefault(x => x.Visible);
                // Invoke runs the block on the form's thread and waits for it, so listed is set
                // once it returns. A window that lists no items yet is left alone and polled
                // again.
                form?.Invoke((MethodInvoker)(() =>
                {
                    var list = Find<ListView>(form, "certificatesListView");
                    listed = list.Items.Cast<ListViewItem>().Select(x => ((X509Certificate2)x.Tag).Thumbprint).ToArray();
                    if (listed.Length > 0)
                    {
                        action(form, list);
                    }
                }));
                if (listed?.Length > 0)
                {
                    return listed;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The certificate window did not list the certificates");
        }

        private static void Choose(CertificateBackgroundForm form, ListView list, X509Certificate2 certificate)
        {
            // Single throws unless exactly one listed item carries this thumbprint in its Tag.
            list.Items.Cast<ListViewItem>().Single(x => ((X509Certificate2)x.Tag).Thumbprint == certificate.Thumbprint).Selected = true;
            Find<Button>(form, "okButton").PerformClick();
        }

        private void SignWith(X509Certificate2 certificate, out string[] listed)
        {
            var answer = Post("signNoDialog", "<doc/>");
            listed = OnForm((form, list) => Choose(form, list, certificate));
            // The answer can arrive only after Choose has pressed OK, so Result is read last.
            Assert.Contains("<Signature", answer.Result);
        }

        [Fact]
        public void Start_ShowsTrayIconWithTitleAndExitItem()
        {
            // The tray icon is private, so it is read by reflection from the notifyIcon field.
            var notifyIcon = (NotifyIcon)typeof(CustomApplicationContext)
                .GetField("notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Context);
            string[] items = null;
            // Send runs the block on the UI thread that owns the menu and returns when it is done,
            // so items is filled before the asserts.
            CustomApplicationContext.SyncContext.Send(_ =>
            {
                program.Context.Notify("test");
                notifyIcon.ContextMenuStrip.Show(0, 0);
                items = notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(x => x.Text).ToArray();
                notifyIcon.ContextMenuStrip.Close();
            }, null);

            Assert.True(notifyIcon.Visible);
            Assert.NotNull(notifyIcon.Icon);
            Assert.Equal(new[] { CustomApplicationContext.NameAndVersion, "Konec" }, items);
        }

        [Fact]
        public void Sign_ShowsDocumentAndSignsWithChosenCertificate()
        {
            var certificate = program.Certificates[1];
            var answer = Post("sign?method=sha512&xades=bes", "<doc><item>text</item></doc>");
            var document = (string)null;
            OnForm((form, list) =>
            {
                document = Find<TextBox>(form, "documentTextBox").Text;
                Choose(form, list, certificate);
            });

            // The window shows the document re-indented with tabs and CRLF line ends, not as it
            // was posted.
            Assert.Contains("<doc>\r\n\t<item>text</item>\r\n</doc>", document);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(answer.Result);
            var signedXml = XmlCryptoTests.CheckSignature(doc);
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", signedXml.SignatureMethod);
            Assert.Equal(certificate.Thumbprint, signedXml.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates.Cast<X509Certificate2>().Single().Thumbprint);
            // With xades=bes the answer holds one QualifyingProperties element. With method=sha512
            // the signature method and every reference digest use SHA-512.
            Assert.Equal(1, doc.GetElementsByTagName("QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#").Count);
            Assert.All(signedXml.SignedInfo.References.Cast<Reference>(),
                reference => Assert.Equal("http://www.w3.org/2001/04/xmlenc#sha512", reference.DigestMethod));
        }

        [Fact]
        public void SignNoDialog_WithoutDocument_CancelAnswersStorno()
        {
            var answer = Post("signNoDialog", "<doc/>");
            var documentShown = true;
            var resultWithoutCertificate = DialogResult.OK;
            OnForm((form, list) =>
            {
                // The panel is read before any button is pressed.
                documentShown = Find<Panel>(form, "documentPanel").Visible;
                foreach (ListViewItem item in list.Items)
                {
                    item.Selected = false;
                }
                // With nothing selected, OK leaves DialogResult at None and the window stays open.
                // Cancel then closes it, and the service answers with the Status element.
                Find<Button>(form, "okButton").PerformClick();
                resultWithoutCertificate = form.DialogResult;
                Find<Button>(form, "cancelButton").PerformClick();
            });

            Assert.Equal("<Status>storno</Status>", answer.Result);
            Assert.False(documentShown);
            Assert.Equal(DialogResult.None, resultWithoutCertificate);
        }

        [Fact]
        public void MostRecentlyUsedCertificate_IsListedFirstAndChosenInAdvance()
        {
            // listedAfterFirst is the order shown during the second signing, so the first
            // certificate is expected on top.
            SignWith(program.Certificates[0], out _);
            SignWith(program.Certificates[1], out var listedAfterFirst);
            var answer = Post("signNoDialog", "<doc/>");
            // OK is pressed without changing the selection. Certificate 1's base64 data in the
            // answer shows that the window had preselected the last certificate used.
            var listedAfterSecond = OnForm((form, list) => Find<Button>(form, "okButton").PerformClick());

            Assert.Equal(program.Certificates[0].Thumbprint, listedAfterFirst[0]);
            Assert.Equal(program.Certificates[1].Thumbprint, listedAfterSecond[0]);
            Assert.Contains(Convert.ToBase64String(program.Certificates[1].RawData), answer.Result);
        }
    }
}
