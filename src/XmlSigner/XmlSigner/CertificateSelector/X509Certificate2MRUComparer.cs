/*
 * Sorts certificates by passing each comparison to CertificatesMRUList.Compare, so the order
 * follows the list's current contents.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner
{
    public class X509Certificate2MRUComparer : IComparer<X509Certificate2>
    {
        public int Compare(X509Certificate2 x, X509Certificate2 y)
        {
            return CertificatesMRUList.Compare(x, y);
        }
    }
}
