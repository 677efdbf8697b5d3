/*
 * Tests for XmlCrypto.Sign. Each test signs a small fixed document with a test certificate, then
 * verifies it with the framework's SignedXml. The XAdES test also reads the signing-certificate
 * properties back by XPath. Unusable certificates are recognised by the exact message of the
 * Exception that Sign throws.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Selvadex.ActiveX;
using Xunit;

namespace XmlSigner.Tests
{
    public class XmlCryptoTests
    {
        private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

        internal static XmlDocument Sign(SignatureAlgorithm algorithm, X509Certificate2 certificate, bool xades)
        {
            // Whitespace is preserved so the document that is checked keeps the same canonical
            // form it had when signed; otherwise its reference digest would no longer match.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<doc><item id=\"1\">text</item></doc>");
            new XmlCrypto().Sign(doc, algorithm, certificate, xades);
            return doc;
        }

        internal static SignedXml CheckSignature(XmlDocument doc)
        {
            var signedXml = new SignedXml(doc);
            // Only the first ds:Signature element in the document is loaded and verified.
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(signedXml.CheckSignature());
            return signedXml;
        }

        [Fact]
        public void Sign_Sha256_VerifiesWithSignedXml()
        {
            var signedXml = CheckSignature(Sign(SignatureAlgorithm.SHA256, TestEnvironment.Load("rsa1"), false));

            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", signedXml.SignatureMethod);
            Assert.Single(signedXml.SignedInfo.References);
        }

        [Fact]
        public void Sign_XadesBes_VerifiesAndHoldsSigningCertificate()
        {
            var certificate = TestEnvironment.Load("rsa2");
            var doc = Sign(SignatureAlgorithm.SHA256, certificate, true);

            CheckSignature(doc);
            var namespaces = new XmlNamespaceManager(doc.NameTable);
            namespaces.AddNamespace("xades", XadesNamespace);
            namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            var cert = doc.SelectSingleNode("//xades:QualifyingProperties//xades:SigningCertificate/xades:Cert", namespaces);
            Assert.NotNull(cert);
            // The XAdES CertDigest is compared with the base64 SHA-256 hash of the certificate's
            // DER bytes.
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(certificate.RawData)),
                cert.SelectSingleNode("xades:CertDigest/ds:DigestValue", namespaces).InnerText);
            // SerialNumber is hex. The leading "0" stops a high first digit from being read as a
            // negative number, e.g. "80" parses as -128 but "080" as 128. The element holds the
            // serial in decimal.
            Assert.Equal(BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber).ToString(),
                cert.SelectSingleNode("xades:IssuerSerial/ds:X509SerialNumber", namespaces).InnerText);
        }

        [Fact]
        public void Sign_Sha1_WritesRsaSha1()
        {
            var signedXml = CheckSignature(Sign(SignatureAlgorithm.SHA1, TestEnvironment.Load("rsa1"), false));

            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, signedXml.SignatureMethod);
        }

        [Fact]
        public void Sign_RefusesUnusableCertificates()
        {
            // Built only from RawData, this copy holds the public certificate without its private
            // key.
            var withoutKey = new X509Certificate2(TestEnvironment.Load("rsa1").RawData);

            Assert.Equal("Certificate does not have private key",
                Assert.Throws<Exception>(() => Sign(SignatureAlgorithm.SHA256, withoutKey, false)).Message);
            Assert.Equal("Certificate is not valid",
                Assert.Throws<Exception>(() => Sign(SignatureAlgorithm.SHA256, TestEnvironment.Load("expired"), false)).Message);
            // An EC key combined with SHA-1 is refused.
            Assert.Equal("SHA-1 not supported for ECC",
                Assert.Throws<Exception>(() => Sign(SignatureAlgorithm.SHA1, TestEnvironment.Load("ec"), false)).Message);
        }
    }
}
