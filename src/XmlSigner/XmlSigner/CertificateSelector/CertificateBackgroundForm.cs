/*
 * Shows the document being signed, when one is supplied, and lets the user choose a certificate
 * from the current user's personal store. On load, certificates without a private key are dropped
 * and the rest are ordered with the MRU comparer. The first row is then preselected. OK stores the
 * chosen certificate in Certificate, records it in the MRU list, saves that list and sets
 * DialogResult.OK.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace XmlSigner
{
    /// <summary>
    /// Окно с подписываемым документом и выбором сертификата
    /// </summary>
    public partial class CertificateBackgroundForm : Form
    {
        /// <summary>
        /// Подписываемый документ; null - документ не показывается
        /// </summary>
        public string XmlToShow { get; set; }

        /// <summary>
        /// Выбранный сертификат
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }

        public CertificateBackgroundForm()
        {
            InitializeComponent();
            Text = CustomApplicationContext.NameAndVersion;
        }

        private void CertificateBackgroundForm_Load(object sender, System.EventArgs e)
        {
            // With no document, the document panel is hidden, the certificate panel fills the
            // form, and the window shrinks by the panel's height to leave no empty gap.
            if (XmlToShow == null)
            {
                documentPanel.Visible = false;
                certificatesPanel.Dock = DockStyle.Fill;
                Height -= documentPanel.Height;
            }
            else
            {
                documentTextBox.Text = XmlToShow;
            }

            CertificatesMRUList.Load();

            var certificates = new List<X509Certificate2>();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                {
                    // Only certificates with a private key can produce a signature, so the others
                    // are never listed.
                    if (certificate.HasPrivateKey)
                    {
                        certificates.Add(certificate);
                    }
                }
                store.Close();
            }

            // Сравнение ставит последним использованный сертификат в конец, список показывает его первым
            certificates.Sort(CertificatesMRUList.COMPARER);
            certificates.Reverse();

            foreach (var certificate in certificates)
            {
                // The columns are the subject name, the issuer name (true selects the issuer) and
                // the expiry date. Tag keeps the certificate for okButton_Click.
                certificatesListView.Items.Add(new ListViewItem(new[]
                {
                    certificate.GetNameInfo(X509NameType.SimpleName, false),
                    certificate.GetNameInfo(X509NameType.SimpleName, true),
                    certificate.NotAfter.ToShortDateString()
                })
                {
                    Tag = certificate
                });
            }

            // Preselecting the first row lets OK work without a click. An empty store leaves
            // nothing selected.
            if (certificatesListView.Items.Count > 0)
            {
                certificatesListView.Items[0].Selected = true;
                ActiveControl = certificatesListView;
            }
        }

        private void okButton_Click(object sender, System.EventArgs e)
        {
            // Without a selection, Certificate and DialogResult stay unchanged.
            if (certificatesListView.SelectedItems.Count == 0)
            {
                return;
            }

            Certificate = (X509Certificate2)certificatesListView.SelectedItems[0].Tag;
            // Saving right after Put persists the choice, so the next load ranks it as most
            // recent.
            CertificatesMRUList.Put(Certificate);
            CertificatesMRUList.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
