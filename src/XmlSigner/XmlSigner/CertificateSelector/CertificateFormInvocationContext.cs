/*
 * Holds a string payload together with an X509 certificate paired with it.
 */
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner
{
    public class CertificateFormInvocationContext
    {
        public string Data { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
