/*
 * Checks how the most-recently-used certificate list orders and persists six test certificates
 * loaded from files. The constructor deletes the list's registry key and reloads it, so every test
 * starts from an empty list. Sorted passes a fixed shuffled input to the list's comparer and maps
 * the result back to certificate numbers, which the tests compare with expected orders.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace XmlSigner.Tests
{
    public class CertificatesMRUListTests
    {
        // mru1 .. mru6: valid ever longer, mru1 ends first
        private readonly X509Certificate2[] certificates = Enumerable.Range(1, 6)
            .Select(i => new X509Certificate2(Path.Combine(TestEnvironment.BaseDirectory, "Certificates", "mru" + i + ".cer")))
            .ToArray();

        public CertificatesMRUListTests()
        {
            // The false argument keeps DeleteSubKeyTree from throwing when the key does not exist
            // yet.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Lornemex\XmlSigner\MRU", false);
            CertificatesMRUList.Load();
        }

        private void Put(params int[] numbers)
        {
            foreach (var number in numbers)
            {
                CertificatesMRUList.Put(certificates[number - 1]);
            }
        }

        /// <summary>
        /// Sorts the six certificates, given shuffled, with the MRU comparer and answers their numbers
        /// </summary>
        private int[] Sorted()
        {
            var list = new[] { 6, 3, 1, 5, 2, 4 }.Select(number => certificates[number - 1]).ToList();
            list.Sort(CertificatesMRUList.COMPARER);
            return list.Select(certificate => System.Array.IndexOf(certificates, certificate) + 1).ToArray();
        }

        [Fact]
        public void Compare_PutsUnusedByValidityThenUsedInMRUOrder()
        {
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Sorted());

            Put(6, 5, 4, 3, 2, 1);
            Assert.Equal(new[] { 6, 5, 4, 3, 2, 1 }, Sorted());

            Put(4);
            // Using 4 again moves it behind 1, the certificate put just before it, and the rest
            // keep their order.
            Assert.Equal(new[] { 6, 5, 3, 2, 1, 4 }, Sorted());
        }

        [Fact]
        public void SaveAndLoad_KeepTheListInTheRegistry()
        {
            Put(2, 5);
            CertificatesMRUList.Save();
            Put(1);

            // Load replaces the list in memory with the saved one, so the Put of 1 after Save is
            // lost and 1 sorts among the unused certificates again.
            CertificatesMRUList.Load();

            Assert.Equal(new[] { 1, 3, 4, 6, 2, 5 }, Sorted());
        }
    }
}
