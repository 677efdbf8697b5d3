/*
 * Rebinds an RSA certificate's private key to the enhanced Microsoft provider and writes the
 * certificate back to the current user's personal store, but only after a chain of checks passes.
 * CheckAndTryRepairCertificate drives the flow. It uses GetCSPInfo to read the legacy provider
 * details and CheckPrivateKeyFile to confirm that the key container file exists on disk. Each
 * check that fails returns early, and any exception is swallowed, so the caller never sees an
 * error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner.Core
{
    public static class CertificateRepair
    {

        /// <summary>
        /// Per-user folder searched for legacy RSA key container files; set once by the static
        /// constructor from the user profile path.
        /// </summary>
        private static readonly string PrivateKeyDirectory;
        private const string ECC_OID = "1.2.840.10045.2.1";

        static CertificateRepair()
        {
            PrivateKeyDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Microsoft\Crypto\RSA\");
        }

        public static void CheckAndTryRepairCertificate(X509Certificate2 cert)
        {
            // A certificate whose public key algorithm OID equals ECC_OID has no RSA provider to
            // rebind, so it is left alone.
            if (string.Equals(cert.PublicKey?.Oid?.Value, ECC_OID))
            {
                return;
            }

            try
            {
                CspKeyContainerInfo cspKeyContainerInfo = GetCSPInfo(cert);
                if (cspKeyContainerInfo == null)
                {
                    return;
                }

                string csp = cspKeyContainerInfo.ProviderName;
                int type = cspKeyContainerInfo.ProviderType;

                // Providers whose name lacks "Microsoft", and the base smart card provider, are
                // left untouched.
                if (csp.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0 ||
                    csp.IndexOf("Microsoft Base Smart Card Crypto Provider", StringComparison.OrdinalIgnoreCase) >= 0
                )
                {
                    return;
                }

                if (!CheckPrivateKeyFile(cspKeyContainerInfo.UniqueKeyContainerName))
                {
                    return;
                }

                // The key already sits on the enhanced provider name with the PROV_RSA_AES type,
                // so there is nothing to change.
                if (csp.Equals(RSAHelper.GetEnhancedCSPName(), StringComparison.OrdinalIgnoreCase) && type == (int)RSAHelper.ProviderType.PROV_RSA_AES)
                {
                    return;
                }

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
                    // PrivateKey is set on the same certificate object, so later code that reads
                    // this certificate sees the new provider context, such as the algorithm probe
                    // in SignService.
                    cert.PrivateKey = RSAHelper.GetRSACryptoServiceProviderWithContext(
                        cert, RSAHelper.GetEnhancedCSPName()
                    );
                    store.Add(cert);
                    store.Close();
                }
            }
            catch
            {
            }
        }

        private static CspKeyContainerInfo GetCSPInfo(X509Certificate2 cert)
        {
            try
            {
                if (cert.HasPrivateKey && (cert.PrivateKey is RSACryptoServiceProvider))
                {
                    return ((RSACryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static bool CheckPrivateKeyFile(string uniqueContainerName)
        {
            // The container name is used as the search pattern across all subfolders. If the
            // directory is missing this throws, and the caller's catch turns that into a silent
            // return.
            var filesList = Directory.GetFiles(PrivateKeyDirectory, uniqueContainerName, SearchOption.AllDirectories);
            return filesList.Length > 0;
        }
    }
}
