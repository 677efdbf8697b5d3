/*
 * Supplies SignatureDescription types that let SignedXml sign and verify with RSA PKCS#1 v1.5 or
 * ECDSA over SHA-256, SHA-384 and SHA-512. XmlCrypto registers each type with CryptoConfig under
 * its signature-method URI. SignedXml then creates the description, hashes with its digest and
 * hands the hash to the formatter or deformatter built here. The RSA classes fix the hash name on
 * the PKCS#1 formatters, while the ECDSA pair wraps ECDsa.SignHash and VerifyHash directly.
 */
using System;
using System.Security.Cryptography;

namespace Selvadex.ActiveX
{
	public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
	{
		public RSAPKCS1SHA256SignatureDescription()
		{
			// The base class creates the key, digest and formatters from these names through
			// CryptoConfig; the digest name decides how SignedXml hashes SignedInfo.
			KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
			DigestAlgorithm = typeof(SHA256Managed).FullName;
			FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
			DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			// The hash name must be set because the PKCS#1 formatter embeds that algorithm's OID
			// in the DigestInfo it signs; without it there is no OID to embed.
			var item = new RSAPKCS1SignatureDeformatter(key);
			item.SetHashAlgorithm("SHA256");
			return item;
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			// Set for the same reason as in CreateDeformatter, so signing and verification agree
			// on the DigestInfo.
			var  item = new RSAPKCS1SignatureFormatter(key);
			item.SetHashAlgorithm("SHA256");
			return item;
		}
	}

	/// <summary>
	/// Same pattern as the SHA-256 class, with SHA-384 as both the digest and the PKCS#1 hash name.
	/// </summary>
	public sealed class RSAPKCS1SHA384SignatureDescription : SignatureDescription
	{
		public RSAPKCS1SHA384SignatureDescription()
		{
			KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
			DigestAlgorithm = typeof(SHA384Managed).FullName;
			FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
			DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			var item = new RSAPKCS1SignatureDeformatter(key);
			item.SetHashAlgorithm("SHA384");
			return item;
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			var item = new RSAPKCS1SignatureFormatter(key);
			item.SetHashAlgorithm("SHA384");
			return item;
		}
	}

	/// <summary>
	/// Same pattern as the SHA-256 class, with SHA-512 as both the digest and the PKCS#1 hash name.
	/// </summary>
	public sealed class RSAPKCS1SHA512SignatureDescription : SignatureDescription
	{
		public RSAPKCS1SHA512SignatureDescription()
		{
			KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
			DigestAlgorithm = typeof(SHA512Managed).FullName;
			FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
			DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			var item = new RSAPKCS1SignatureDeformatter(key);
			item.SetHashAlgorithm("SHA512");
			return item;
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			var item = new RSAPKCS1SignatureFormatter(key);
			item.SetHashAlgorithm("SHA512");
			return item;
		}
	}

	/// <summary>
	/// Adapts ECDsa to the formatter API that SignedXml calls; the hash arrives already computed,
	/// so only the key matters.
	/// </summary>
	public class EcdsaSignatureFormatter : AsymmetricSignatureFormatter
	{
		private ECDsa key;
		public EcdsaSignatureFormatter(ECDsa key)
		{
			this.key = key;
		}

		public override void SetKey(AsymmetricAlgorithm key)
		{
			// A key that is not ECDsa leaves the field null, and CreateSignature would then fail.
			this.key = key as ECDsa;
		}
		/// <summary>
		/// No-op because ECDSA signs the raw hash and embeds no algorithm identifier; the digest
		/// choice lives only in the description's CreateDigest.
		/// </summary>
		public override void SetHashAlgorithm(string strName) { }
		public override byte[] CreateSignature(byte[] rgbHash)
		{
			// SignHash returns r and s concatenated at fixed width, the layout XML DSig uses for
			// ECDSA signature values.
			return key.SignHash(rgbHash);
		}
	}

	public class EcdsaSignatureDeformatter : AsymmetricSignatureDeformatter
	{
		private ECDsa key;
		public EcdsaSignatureDeformatter(ECDsa key)
		{
			this.key = key;
		}

		public override void SetKey(AsymmetricAlgorithm key)
		{
			this.key = key as ECDsa;
		}
		public override void SetHashAlgorithm(string strName) { }
		public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
		{
			// Expects the same r-then-s layout that SignHash produces.
			return key.VerifyHash(rgbHash, rgbSignature);
		}
	}

	public abstract class EcdsaSignatureDescription : SignatureDescription
	{
		public EcdsaSignatureDescription()
		{
			// DigestAlgorithm is left unset; each subclass supplies its digest by overriding
			// CreateDigest instead.
			KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
		}

		public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
		{
			var ecdsaKey = key as ECDsa;
			// A null key also fails the is test, so null yields InvalidOperationException rather
			// than ArgumentNullException.
			if (!(key is ECDsa)) throw new InvalidOperationException("Requires EC key");
			return new EcdsaSignatureFormatter(ecdsaKey);
		}

		public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
		{
			var ecdsaKey = key as ECDsa;
			if (!(key is ECDsa)) throw new InvalidOperationException("Requires EC key");
			return new EcdsaSignatureDeformatter(ecdsaKey);
		}
	}

	public class Ecdsa256SignatureDescription : EcdsaSignatureDescription
	{
		public override HashAlgorithm CreateDigest() => SHA256.Create();
	}

	public class Ecdsa384SignatureDescription : EcdsaSignatureDescription
	{
		public override HashAlgorithm CreateDigest() => SHA384.Create();
	}

	public class Ecdsa512SignatureDescription : EcdsaSignatureDescription
	{
		public override HashAlgorithm CreateDigest() => SHA512.Create();
	}
}
