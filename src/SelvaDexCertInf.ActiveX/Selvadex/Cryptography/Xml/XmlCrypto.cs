/*
 * Signs an XML document in place with an X.509 certificate's private key, producing an enveloped
 * XML DSig signature that can also carry XAdES-BES properties. A static table maps each
 * SignatureAlgorithm to its digest and signature-method URIs and, where needed, a
 * SignatureDescription type. The static constructor registers those types with CryptoConfig so
 * that SignedXml can resolve the signature-method URIs. Sign checks the certificate and switches
 * RSA choices to their EC counterparts for EC keys. It then configures XAdESBES with one
 * whole-document reference, key info and a signature method, and appends the computed Signature to
 * the root element.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Selvadex.ActiveX
{
    [SecuritySafeCritical]
    internal class XmlCrypto
    {
        private static bool _initDone;
        /// <summary>
        /// SHA1 has no description type, so InitCrypto skips it and SignedXml falls back on the
        /// framework's own rsa-sha1 handling.
        /// </summary>
        public static readonly Dictionary<SignatureAlgorithm, SignatureAlgorithmUri> SignatureAlgorithmUris = new Dictionary<SignatureAlgorithm, SignatureAlgorithmUri>
        {
            {
                SignatureAlgorithm.SHA1, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2000/09/xmldsig#sha1",
                    SignatureMethod = @"http://www.w3.org/2000/09/xmldsig#rsa-sha1"
                }
            },
            {
                SignatureAlgorithm.SHA256, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmlenc#sha256",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                    SignatureDescriptionType = typeof (RSAPKCS1SHA256SignatureDescription)
                }
            },
            {
                SignatureAlgorithm.SHA256_EC, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmlenc#sha256",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256",
                    SignatureDescriptionType = typeof (Ecdsa256SignatureDescription)
                }
            },
            {
                SignatureAlgorithm.SHA384, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmldsig-more#sha384",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#rsa-sha384",
                    SignatureDescriptionType = typeof (RSAPKCS1SHA384SignatureDescription)
                }
            },
            {
                SignatureAlgorithm.SHA384_EC, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmldsig-more#sha384",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384",
                    SignatureDescriptionType = typeof (Ecdsa384SignatureDescription)
                }
            },
            {
                SignatureAlgorithm.SHA512, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmlenc#sha512",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#rsa-sha512",
                    SignatureDescriptionType = typeof (RSAPKCS1SHA512SignatureDescription)
                }
            },
            {
                SignatureAlgorithm.SHA512_EC, new SignatureAlgorithmUri
                {
                    DigestMethod = @"http://www.w3.org/2001/04/xmlenc#sha512",
                    SignatureMethod = @"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512",
                    SignatureDescriptionType = typeof (Ecdsa512SignatureDescription)
                }
            }
        };

        internal class SignatureAlgorithmUri
        {
            public string DigestMethod { get; set; }
            public string SignatureMethod { get; set; }
            public Type SignatureDescriptionType { get; set; }
        }

        /// <summary>
        /// A static constructor runs once per application domain before XmlCrypto is first used, so
        /// registration precedes any Sign call.
        /// </summary>
        static XmlCrypto()
        {
            if (!_initDone)
                InitCrypto();
        }

        private static void InitCrypto()
        {
            foreach (var uri in SignatureAlgorithmUris.Values)
            {
                if (uri.SignatureDescriptionType != null)
                    CryptoConfig.AddAlgorithm(uri.SignatureDescriptionType, uri.SignatureMethod);
            }

            _initDone = true;
        }

        /// <summary>
        /// The standard id-ecPublicKey OID, marking an elliptic-curve public key.
        /// </summary>
        private const string ECC_OID = "1.2.840.10045.2.1";

        internal void Sign(XmlDocument doc, SignatureAlgorithm digest, X509Certificate2 cert, bool applyXAdESBES)
        {
            // The null-conditional chain makes a certificate without a public key OID count as
            // RSA.
            var ecc = string.Equals(cert.PublicKey?.Oid?.Value, ECC_OID);

            if (!cert.HasPrivateKey) throw new Exception("Certificate does not have private key");
            // Validity is checked against local time, which is also how NotBefore and NotAfter are
            // reported.
            if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter) throw new Exception("Certificate is not valid");

            // With this set, a later Save writes the document without adding indentation, which
            // would change the signed content.
            doc.PreserveWhitespace = true;

            // An EC key with an RSA choice is switched to its EC counterpart. SHA1 is 0, so the
            // XOR leaves the value unchanged and the OR adds 16; for example, SHA384 (2) becomes 2
            // | 16 = 18, which is SHA384_EC. EC choices pass through unchanged.
            if (ecc && digest < SignatureAlgorithm.SHA256_EC)
            {
                if (digest == SignatureAlgorithm.SHA1) throw new Exception("SHA-1 not supported for ECC");
                digest = (SignatureAlgorithm)((int)(digest ^ SignatureAlgorithm.SHA1) | (int)SignatureAlgorithmFamily.ECC);
            }

            var signedXml = new XAdESBES(doc, digest)
            {
                SigningKey = ecc ?
                    (AsymmetricAlgorithm)cert.GetECDsaPrivateKey() :
                    cert.GetRSAPrivateKey()
            };

            // An empty URI references the whole containing document; as the first reference, it is
            // the one ApplyXAdESBES gives an Id.
            var reference = new Reference("") { DigestMethod = SignatureAlgorithmUris[digest].DigestMethod };
            signedXml.AddReference(reference);

            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it afterwards does not invalidate the reference; C14N then canonicalizes the rest.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));

            signedXml.KeyInfo = keyInfo;
            // This URI selects the SignatureDescription registered by InitCrypto and must fit the
            // key; EC keys get an ecdsa URI because of the earlier switch.
            signedXml.SignedInfo.SignatureMethod = SignatureAlgorithmUris[digest].SignatureMethod;

            // Runs after the document reference is added and before ComputeSignature, as
            // ApplyXAdESBES requires.
            if (applyXAdESBES)
              signedXml.ApplyXAdESBES(cert);

            signedXml.ComputeSignature();
            var xmlDigitalSignature = signedXml.GetXml();

            // The Signature element is built outside doc, so it is imported first and then
            // appended as the root's last child.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
        }
    }
}
