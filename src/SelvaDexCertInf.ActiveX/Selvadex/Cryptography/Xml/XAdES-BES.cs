/*
 * Extends SignedXml so a signature can carry XAdES-BES signed properties. Init gives each instance
 * random Ids for the signature, the document reference and the SignedProperties element.
 * ApplyXAdESBES builds a QualifyingProperties object holding the signing time, the signing
 * certificate's digest and issuer/serial, and a data object format. It attaches this object and
 * adds a reference to its SignedProperties; it has to run after the document reference is added
 * and before ComputeSignature. Because that element sits in its own XmlDocument inside a
 * DataObject, the GetIdElement override resolves its Id when SignedXml digests the reference.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Numerics;

namespace Selvadex.ActiveX
{
  internal class XAdESBES : SignedXml
  {
    const string XADES_132_NS = "http://uri.etsi.org/01903/v1.3.2#";
    const string XADES_SIGNED_PROPERTIES = "SignedProperties";
    const string XADES_TARGET = "Target";
    const string SIGNATURE_ID = "signature";
    const string SIGNED_PROPERTIES_TYPE = "http://uri.etsi.org/01903#SignedProperties";
    const string XADES_REFERENCE = "xadesReference";
    const string XADES_PROPERTIES_ID = "xadesSignedProperties";

    /// <summary>
    /// Holds the SignedProperties element once built or found; GetIdElement returns it for the
    /// matching Id.
    /// </summary>
    private XmlElement signedProperties;
    private string signatureId;
    private string xadesReference;
    private string xadesSignedProperties;
    const string XADES_QUALIFYING_PROPERTIES = "QualifyingProperties";

    readonly XmlDocument ownerDocument;
    DataObject xadesDataObject;
    X509Certificate2 signerCertificate;
    /// <summary>
    /// Key into XmlCrypto.SignatureAlgorithmUris for the digest URI used by the certificate digest
    /// and the SignedProperties reference.
    /// </summary>
    readonly SignatureAlgorithm signatureAlgorithm;

    internal XAdESBES(SignatureAlgorithm signatureAlgorithm)
      : base()
    {
      this.signatureAlgorithm = signatureAlgorithm;
      Init();
    }

    internal XAdESBES(XmlDocument document, SignatureAlgorithm signatureAlgorithm)
      : base(document)
    {
      this.signatureAlgorithm = signatureAlgorithm;
      ownerDocument = document;
      Init();
    }

    internal XAdESBES(XmlElement element, SignatureAlgorithm signatureAlgorithm)
      : base(element)
    {
      this.signatureAlgorithm = signatureAlgorithm;
      ownerDocument = element.OwnerDocument;
      Init();
    }

    private XmlElement CreateCertElement(XmlDocument owner, X509Certificate2 cert)
    {
      var certElement = owner.CreateElement("Cert", XADES_132_NS);

      var certDigestElement = certElement.AppendChild(owner.CreateElement("CertDigest", XADES_132_NS)) as XmlElement;
      var digestMethodElement =
        certDigestElement.AppendChild(owner.CreateElement("DigestMethod", XmlDsigNamespaceUrl)) as XmlElement;
      digestMethodElement.SetAttribute("Algorithm", XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod);

      // The certificate digest uses the same digest URI as the references, with CryptoConfig
      // resolving that URI to a hash implementation.
      var hashAlgorithm = CryptoConfig.CreateFromName(XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod) as HashAlgorithm;
      var hash = hashAlgorithm.ComputeHash(cert.RawData);

      certDigestElement.AppendChild(owner.CreateElement("DigestValue", XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(hash);

      var issuerSerialElement = certElement.AppendChild(owner.CreateElement("IssuerSerial", XADES_132_NS)) as XmlElement;
      // The issuer is written in the .NET distinguished-name string form that
      // X509Certificate2.Issuer returns.
      issuerSerialElement.AppendChild(owner.CreateElement("X509IssuerName", XmlDsigNamespaceUrl)).InnerText = cert.Issuer;

      // Reads the serial from the signerCertificate field, so ApplyXAdESBES must set that field
      // first. The leading 0 keeps the hex parse unsigned: "80" alone parses as -128, while "080"
      // parses as 128, which is then written in decimal.
      var decimalSerial = BigInteger.Parse("0" + signerCertificate.SerialNumber, NumberStyles.HexNumber);
      issuerSerialElement.AppendChild(owner.CreateElement("X509SerialNumber", XmlDsigNamespaceUrl)).InnerText =
        decimalSerial.ToString();

      return certElement;
    }

    private XmlElement PrepareDataObject()
    {
      // The properties are built in a separate document, so SignedXml cannot find them by
      // searching the signed document; GetIdElement covers that.
      var document = new XmlDocument();
      document.AppendChild(document.CreateElement(XADES_QUALIFYING_PROPERTIES, XADES_132_NS));
      // Target points back to the Signature element, whose Id ApplyXAdESBES sets to signatureId.
      document.DocumentElement.SetAttribute(XADES_TARGET, "#" + signatureId);
      signedProperties = document.DocumentElement.AppendChild(
        document.CreateElement(XADES_SIGNED_PROPERTIES, XADES_132_NS)) as XmlElement;
      signedProperties.SetAttribute("Id", xadesSignedProperties);
      var signedSignatureProperties = signedProperties.AppendChild(
        document.CreateElement("SignedSignatureProperties", XADES_132_NS)) as XmlElement;
      // A UTC value with the round-trip format gives an ISO 8601 time with seven fractional digits
      // and a trailing Z.
      signedSignatureProperties.AppendChild(document.CreateElement("SigningTime", XADES_132_NS)).InnerText =
        DateTime.UtcNow.ToString("O");
      var signingCertificate = signedSignatureProperties.AppendChild(
        document.CreateElement("SigningCertificate", XADES_132_NS));
      signingCertificate.AppendChild(CreateCertElement(document, signerCertificate));

      var signedDataObjectProperties = signedProperties.AppendChild(
        document.CreateElement("SignedDataObjectProperties", XADES_132_NS)) as XmlElement;
      var dataObjectFormat = signedDataObjectProperties.AppendChild(
        document.CreateElement("DataObjectFormat", XADES_132_NS)) as XmlElement;

      // Ties the format declaration to the document reference, whose Id ApplyXAdESBES sets to
      // xadesReference.
      dataObjectFormat.SetAttribute("ObjectReference", "#" + xadesReference);
      dataObjectFormat.AppendChild(document.CreateElement("MimeType", XADES_132_NS)).InnerText = "text/xml";

      return document.DocumentElement;
    }

    private void Init()
    {
      // Each Id is a prefix plus a number from 0 to 999,999,999 padded to at least eight digits;
      // for example, 42 gives signature-00000042.
      var rnd = new Random();
      signatureId = string.Format(@"{0}-{1:D8}", SIGNATURE_ID, rnd.Next(0, 1000000000));
      xadesReference = string.Format(@"{0}-{1:D8}", XADES_REFERENCE, rnd.Next(0, 1000000000));
      xadesSignedProperties = string.Format(@"{0}-{1:D8}", XADES_PROPERTIES_ID, rnd.Next(0, 1000000000));
    }

    #region Overrided Members

    /// <summary>
    /// Lookups try the signed document through the base class first, then the cached
    /// SignedProperties, then the signature's DataObjects. That search scans the children of each
    /// DataObject's first data node for a QualifyingProperties element in the XAdES namespace, and
    /// beneath it for a SignedProperties element whose Id attribute matches. A hit is stored in the
    /// fields, so later lookups stop at the second step. Returns null when nothing matches.
    /// </summary>
    public override XmlElement GetIdElement(XmlDocument document, string idValue)
    {
      var idElement = base.GetIdElement(document, idValue);
      if (idElement != null)
        return idElement;

      if (signedProperties != null && idValue.Equals(xadesSignedProperties))
      {
        return signedProperties;
      }

      foreach (var item in Signature.ObjectList)
      {
        var dataObject = item as DataObject;
        if (dataObject != null)
        {
          foreach (var nodeObject in dataObject.Data[0].ChildNodes)
          {
            var element = nodeObject as XmlElement;
            if (element != null && element.LocalName.Equals(XADES_QUALIFYING_PROPERTIES) &&
              element.NamespaceURI.Equals(XADES_132_NS))
            {
              foreach (XmlNode childNode in element.ChildNodes)
              {
                var childEl = childNode as XmlElement;
                if (childEl != null && childEl.LocalName.Equals(XADES_SIGNED_PROPERTIES) &&
                  childEl.NamespaceURI.Equals(XADES_132_NS) && childEl.HasAttribute("Id") &&
                  string.Equals(childEl.Attributes["Id"].InnerText, idValue))
                {
                  signedProperties = childEl;
                  xadesSignedProperties = idValue;
                  return signedProperties;
                }
              }
            }
          }
        }
      }
      return null;
    }

    #endregion

    /// <summary>
    /// Adds references to signed properties which should be used before signature.computesignature call
    /// </summary>
    /// <param name="signerCertificate">Certificate, which was used to sign document</param>
    internal void ApplyXAdESBES(X509Certificate2 signerCertificate)
    {
      this.signerCertificate = signerCertificate;
      // The Signature and the document reference receive the Ids that Target and ObjectReference
      // already point to. References[0] must exist, so the document reference has to be added
      // before this call.
      Signature.Id = signatureId;
      ((Reference)Signature.SignedInfo.References[0]).Id = xadesReference;
      // SelectNodes(".") wraps the root in the XmlNodeList that DataObject.Data takes, so the
      // Object element contains QualifyingProperties itself.
      xadesDataObject = new DataObject { Data = PrepareDataObject().SelectNodes(".") };

      AddObject(xadesDataObject);

      // The Type marks this as a reference to SignedProperties, and ComputeSignature resolves its
      // URI through GetIdElement.
      var signedPropertiesReference = new Reference
      {
        Uri = "#" + xadesSignedProperties,
        Type = SIGNED_PROPERTIES_TYPE,
        DigestMethod = XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod
      };
      // Exclusive canonicalization digests the properties without picking up namespace
      // declarations from the element's surroundings in the output.
      signedPropertiesReference.AddTransform(new XmlDsigExcC14NTransform());

      AddReference(signedPropertiesReference);
    }
  }
}
