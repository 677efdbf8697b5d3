/*
 * Implements a local HTTP signing service. Callers on this machine post an XML document, a
 * certificate is chosen through a form on the UI thread, and the signed document is returned with
 * CORS headers. SignInternal carries the main path through CheckAccess, query parsing, the
 * certificate form, CertificateRepair, GetSupportedSHAAlgorithms and XmlCrypto, then CreateResult.
 * Port registration keeps a static, lock-guarded table shared by all per-call instances, and
 * OptionsRequest answers browser preflight requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Message = System.ServiceModel.Channels.Message;
using Selvadex.ActiveX;
using XmlSigner.Properties;

namespace XmlSigner
{
	/// <summary>
	/// WCF creates a new instance for every call, so anything that must outlive one request is kept
	/// in static fields.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Single)]
	public class SignService : ISignService
	{
		/// <summary>
		/// Port plus UTC registration time; RegisterPort uses the time to expire entries.
		/// </summary>
		private class RegisteredPort
		{
			public int Port { get; set; }
			public DateTime Created { get; set; }
		}

		private const string LocalHostIPv4 = "127.0.0.1";
		private const string LocalHostIPv6 = "::1";

		/// <summary>
		/// Assembly names that currentDomain_AssemblyResolve answers with this executing assembly.
		/// </summary>
		private readonly string[] signatureDescriptions = new[]
		{
			"RSAPKCS1SHA256SignatureDescription",
			"RSAPKCS1SHA384SignatureDescription",
			"RSAPKCS1SHA512SignatureDescription",
			"Ecdsa256SignatureDescription",
			"Ecdsa384SignatureDescription",
			"Ecdsa512SignatureDescription"
		};

		public SignService()
		{
			System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
			// TLS 1.2 and 1.3 are OR-ed into the process-wide protocol set without removing
			// protocols that are already enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
		}

		private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			if (!String.IsNullOrEmpty(args.Name))
			{
				foreach (string signatureDescription in signatureDescriptions)
				{
					if (args.Name.Contains(signatureDescription))
					{
						return Assembly.GetExecutingAssembly();
					}
				}
			}
			// Any other name returns null, so the runtime's normal resolution failure applies.
			return null;
		}

		private bool CheckAccess()
		{
			// Allowed callers are the loopback literals, or any IPv4 or IPv6 address resolved for
			// this host's own name, compared as text ignoring case. The host lookup runs on every
			// call.
			var clientProperty = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

			string clientIpAddress = clientProperty.Address;
			var ipHostEntry = Dns.GetHostEntry(Dns.GetHostName());
			return
				(
					(clientIpAddress == LocalHostIPv4) ||
					(clientIpAddress == LocalHostIPv6) ||
					ipHostEntry.AddressList.Any(x =>
						((x.AddressFamily == AddressFamily.InterNetwork) || (x.AddressFamily == AddressFamily.InterNetworkV6)) &&
						(String.Compare(x.ToString(), clientIpAddress, StringComparison.OrdinalIgnoreCase) == 0)
					)
				);
		}

		private Message Forbidden()
		{
			// MessageVersion.None gives a raw HTTP reply with an empty body and status 403.
			Message result = Message.CreateMessage(MessageVersion.None, null);
			HttpResponseMessageProperty response = new HttpResponseMessageProperty();
			result.Properties[HttpResponseMessageProperty.Name] = response;
			response.StatusCode = HttpStatusCode.Forbidden;
			return result;
		}

		private SignatureAlgorithm[] GetSupportedSHAAlgorithms(X509Certificate2 cert)
		{
			// Null names and a type of -1 mean not found. The enumeration below runs only when all
			// three values were found; otherwise an empty array comes back.
			string providerName = null;
			string keyContainerName = null;
			int providerType = -1;

			if (cert.HasPrivateKey)
			{
				if (cert.PrivateKey is RSACryptoServiceProvider)
				{
					RSACryptoServiceProvider rsa = cert.PrivateKey as RSACryptoServiceProvider;
					providerName = rsa.CspKeyContainerInfo.ProviderName;
					providerType = rsa.CspKeyContainerInfo.ProviderType;
					keyContainerName = rsa.CspKeyContainerInfo.KeyContainerName;
				}
				else if (cert.PrivateKey is RSACng)
				{
					RSACng rsa = cert.PrivateKey as RSACng;
					providerName = rsa.Key.Provider.Provider;
					try
					{
						// CNG keys expose no legacy provider type, so the type is read from the
						// Type value under the provider's registry defaults. Any failure leaves it
						// at -1.
						using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(String.Format(
							@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\{0}", providerName)))
						{
							if (rk != null)
							{
								try
								{
									providerType = (int)rk.GetValue("Type");
								}
								finally
								{
									rk.Close();
								}
							}
						}
					}
					catch
					{
					}
					keyContainerName = rsa.Key.KeyName;
				}

				if ((providerName != null) && (keyContainerName != null) && (providerType >= 0))
				{
					IntPtr handle = IntPtr.Zero;
					int providerBufferSize = Marshal.SizeOf(typeof(CryptoAPI.PROV_ENUMALGS));
					byte[] providerBufferArray = new byte[providerBufferSize];
					// The buffer is pinned so the native call fills it in place and PtrToStructure
					// can read it from the pinned address. It is freed in finally on every path.
					GCHandle providerBufferGC = GCHandle.Alloc(providerBufferArray, GCHandleType.Pinned);
					try
					{
						if (CryptoAPI.CryptAcquireContext(
							ref handle,
							keyContainerName,
							providerName,
							providerType,
							0))
						{
							List<SignatureAlgorithm> result = new List<SignatureAlgorithm>();

							bool start = true;
							// The first call passes flag 1 and later calls pass 2, the CryptoAPI
							// values for starting and continuing the list. Only the four SHA IDs
							// are kept; for example, a provider listing SHA1 and SHA256 yields
							// those two.
							while (CryptoAPI.CryptGetProvParam(handle, 1, providerBufferArray, ref providerBufferSize, start ? 1 : 2))
							{
								start = false;
								var providerAlg = (CryptoAPI.PROV_ENUMALGS)Marshal.PtrToStructure(providerBufferGC.AddrOfPinnedObject(), typeof(CryptoAPI.PROV_ENUMALGS));

								switch (providerAlg.aiAlgid)
								{
									case (int)CryptoAPI.ALG_ID.CALG_SHA1:
										result.Add(SignatureAlgorithm.SHA1); break;
									case (int)CryptoAPI.ALG_ID.CALG_SHA_256:
										result.Add(SignatureAlgorithm.SHA256); break;
									case (int)CryptoAPI.ALG_ID.CALG_SHA_384:
										result.Add(SignatureAlgorithm.SHA384); break;
									case (int)CryptoAPI.ALG_ID.CALG_SHA_512:
										result.Add(SignatureAlgorithm.SHA512); break;
								}
							}

							CryptoAPI.CryptReleaseContext(handle, 0);
							// Success is accepted only when the last error is zero or below, or
							// marks the end of the list. Any other error falls through to the
							// empty array at the end.
							var errCode = Marshal.GetLastWin32Error();
							if ((errCode <= 0) || (errCode == 0x103)) //ERROR_NO_MORE_ITEMS
							{
								return result.ToArray();
							}
						}
					}
					catch
					{
						return new SignatureAlgorithm[0];
					}
					finally
					{
						providerBufferGC.Free();
					}
				}
			}
			return new SignatureAlgorithm[0];
		}

		/// <summary>
		/// Shared by all per-call instances; every read and write goes through _lockObj.
		/// </summary>
		private static readonly Dictionary<string, RegisteredPort> _registeredPorts = new Dictionary<string, RegisteredPort>();
		private static readonly object _lockObj = new object();

		/// <summary>
		/// In single-instance mode the fixed port is returned whatever the id. Otherwise the id is
		/// looked up in lower case, and -1 signals a blank or unknown id.
		/// </summary>
		public XmlSignerPort GetPort(string id)
		{
			lock (_lockObj)
			{
				if (Configuration.SingleInstanceInstallation)
				{
					return new XmlSignerPort { port = Core.PortManager.PORT_1235 };
				}
				else
				{
					RegisteredPort registered;
					if (!String.IsNullOrWhiteSpace(id) && _registeredPorts.TryGetValue(id.ToLower(), out registered))
					{
						return new XmlSignerPort { port = registered.Port };
					}
					else
					{
						return new XmlSignerPort { port = -1 };
					}
				}
			}
		}

		public XmlSignerRegistration RegisterPort(string idToRegister, int port)
		{
			lock (_lockObj)
			{
				// Ids are stored in lower case so that GetPort matches them case-insensitively.
				// Registering the same id again overwrites the entry and resets its time.
				_registeredPorts[idToRegister.ToLower()] = new RegisteredPort { Created = DateTime.UtcNow, Port = port };
				// Entries older than 15 minutes are pruned on each registration. For example, an
				// entry registered 16 minutes before this call is removed, while the one just
				// added stays. ToList copies the keys first, so removing entries does not disturb
				// the enumeration.
				foreach (var oldKey in _registeredPorts
						.Where(x => x.Value.Created.AddMinutes(15) < DateTime.UtcNow)
						.Select(x => x.Key)
						.ToList()
					)
				{
					_registeredPorts.Remove(oldKey);
				}
			}

			return new XmlSignerRegistration { result = true };
		}

		public XmlSignerVersion GetVersion()
		{
			XmlSignerVersion result = new XmlSignerVersion();
			result.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			result.Capabilities = new[] { "xades_bes", "xades_b" };
			return result;
		}

        public Message Sign(Message request)
		{
			return SignInternal(request, showDialog: true);
		}

		public Message SignNoDialog(Message request)
		{
			return SignInternal(request, showDialog: false);
		}

		private Message SignInternal(Message request, bool showDialog)
		{
			if (!CheckAccess())
			{
				return Forbidden();
			}

			try
			{
				// SHA512 is the default. Only the method values sha1, sha256, sha384 and sha512
				// change it, and any other value is ignored. Setting xades to bes or b, in any
				// case, turns on XAdES-BES.
				SignatureAlgorithm algorithm = SignatureAlgorithm.SHA512;
				bool applyXAdESBES = false;

				if (request.Properties[HttpRequestMessageProperty.Name] != null)
				{
					var parsedQueryRequest = HttpUtility.ParseQueryString((request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty).QueryString);

					if (parsedQueryRequest["method"] != null)
					{
						var method = parsedQueryRequest["method"].ToLower();
						switch (method)
						{
							case "sha1":
							case "sha256":
							case "sha384":
							case "sha512":
								if (!Enum.TryParse(method, true, out algorithm))
								{
									algorithm = SignatureAlgorithm.SHA512;
								}
								break;
						}
					}

					if (parsedQueryRequest["xades"] != null)
					{
						var xades = parsedQueryRequest["xades"].ToLower();
						applyXAdESBES = xades.Equals("bes") || xades.Equals("b");
					}
				}

				XmlDocument doc = new XmlDocument();
				// Whitespace is kept so the document that gets signed keeps the posted layout.
				doc.PreserveWhitespace = true;

				using (var reader = request.GetReaderAtBodyContents())
				{
					doc.Load(reader);
				}

				StringBuilder xmlIndent;
				// The indented text is built from a saved copy only for display in the form. The
				// document itself is not reformatted, so the signature covers the original layout.
				if (showDialog)
				{
					xmlIndent = new StringBuilder();
					using (MemoryStream ms = new MemoryStream())
					{
						doc.Save(ms);
						ms.Position = 0;
						using (XmlReader xr = XmlReader.Create(ms, new XmlReaderSettings { IgnoreWhitespace = true }))
						{
							using (var xw = XmlWriter.Create(xmlIndent, new XmlWriterSettings
							{
								Indent = true,
								IndentChars = "\t",
								NewLineChars = "\r\n",
								NewLineHandling = NewLineHandling.Replace
							}))
							{
								xw.WriteNode(xr, false);
								xw.Flush();
							}
						}
					}
				}
				else
				{
					xmlIndent = null;
				}

				var context = new CertificateFormInvocationContext { Data = xmlIndent?.ToString() };

				// Send blocks this request until the form on the UI thread returns. The form
				// reports the chosen certificate through context.Certificate, which stays null
				// when none was picked. Without a dialog, Data is null but the form is still
				// invoked.
				CustomApplicationContext.SyncContext.Send(new SendOrPostCallback(CustomApplicationContext.Current.ShowCertificateForm), context);

				if (context.Certificate != null)
				{
                    // This runs before the algorithm probe, so the probe reads the possibly
                    // rebound provider.
                    Core.CertificateRepair.CheckAndTryRepairCertificate(context.Certificate);

					// The probe is skipped when the requested algorithm shares any flag bits with
					// SHA1. Otherwise, if the provider lists algorithms but not the requested one,
					// the largest listed enum value is used instead. An empty list or an error
					// keeps the requested algorithm.
					if ((algorithm & SignatureAlgorithm.SHA1) == 0)
					{
						try
						{
							var supportedAlgorithms = GetSupportedSHAAlgorithms(context.Certificate);
							if (supportedAlgorithms != null && supportedAlgorithms.Length > 0 && !supportedAlgorithms.Contains(algorithm))
							{
								algorithm = supportedAlgorithms.Max();
							}
						}
						catch
						{
						}
					}

					XmlCrypto crypto = new XmlCrypto();
					crypto.Sign(doc, algorithm, context.Certificate, applyXAdESBES);
				}
				else
				{
					// When no certificate was chosen, the document is replaced by a fixed Status
					// element that becomes the reply.
					doc.LoadXml("<Status>storno</Status>");
				}
				return CreateResult(request, doc);
			}
			catch (Exception ex)
			{
				// Collects the message of the exception and of each inner exception, separated by
				// blank lines, into one message box. The caller then gets the same Status reply as
				// for a cancelled selection.
				StringBuilder sbErrorMessage = new StringBuilder();
				Exception excp = ex;
				while (excp != null)
				{
					sbErrorMessage.AppendLine(excp.Message);
					sbErrorMessage.AppendLine();
					excp = excp.InnerException;
				}
				MessageBox.Show(
					sbErrorMessage.ToString(), Resources.Program_Main_XmlSigner___error,
					MessageBoxButtons.OK, MessageBoxIcon.Error
				);
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<Status>storno</Status>");
				return CreateResult(request, doc);
			}
			finally
			{
				// Runs after success, cancellation and errors alike, but not after a Forbidden
				// reply, because that returns before the try.
				if (Configuration.ShutdownAfterEachSignature)
				{
					System.Windows.Forms.Application.Exit();
				}
			}
		}

		private Message CreateResult(Message request, XmlDocument doc)
		{
			// The stream is not disposed, because the message reads its body later through
			// xmlReader. Header 0 and all properties of the request are copied onto the reply.
			var memoryStream = new MemoryStream();
			doc.Save(memoryStream);
			memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
			var xmlReader = XmlReader.Create(memoryStream, new XmlReaderSettings());

			var result = Message.CreateMessage(request.Version, null, xmlReader);
			result.Headers.CopyHeaderFrom(request, 0);
			result.Properties.CopyProperties(request.Properties);

			AddOrigin(result, GetOrigin(request));

			return result;
		}

		private static string GetOrigin(Message request)
		{
			// Echoes the caller's Origin header, or "*" when the header is absent or empty.
			string origin = (request.Properties.Values.FirstOrDefault(current => current is HttpRequestMessageProperty) as HttpRequestMessageProperty).Headers["Origin"];
			if (string.IsNullOrEmpty(origin))
			{
				origin = "*";
			}
			return origin;
		}

		private void AddOrigin(Message request, string origin)
		{
			// The message passed in is the outgoing reply. An HTTP response property copied from
			// the request is reused, otherwise one is added, and caching is turned off.
			HttpResponseMessageProperty response = request.Properties.Values.FirstOrDefault(current => current is HttpResponseMessageProperty) as HttpResponseMessageProperty;
			if (response == null)
			{
				response = new HttpResponseMessageProperty();
				request.Properties[HttpResponseMessageProperty.Name] = response;
			}
			response.Headers.Add("Access-Control-Allow-Origin", origin);
			response.Headers.Add("Cache-Control", "max-age=0,no-cache,no-store");
		}

		public Message OptionsRequest(Message message)
		{
			if (!CheckAccess())
			{
				return Forbidden();
			}

			// Browser preflight: echoes the requested origin, method and headers, falling back to
			// "*" and "GET, POST, OPTIONS". Max-Age 1728000 seconds is 20 days.
			var originalRequest = message.Properties.Values.FirstOrDefault(current => current is HttpRequestMessageProperty) as HttpRequestMessageProperty;

			string origin = originalRequest.Headers["Origin"];
			if (string.IsNullOrEmpty(origin))
			{
				origin = "*";
			}

			string method = originalRequest.Headers["Access-Control-Request-Method"];
			if (string.IsNullOrEmpty(method))
			{
				method = "GET, POST, OPTIONS";
			}

			string headers = originalRequest.Headers["Access-Control-Request-Headers"];

			Message result = Message.CreateMessage(MessageVersion.None, null);
			HttpResponseMessageProperty response = new HttpResponseMessageProperty();
			result.Properties[HttpResponseMessageProperty.Name] = response;

			response.StatusCode = HttpStatusCode.OK;

			response.Headers.Add("Access-Control-Allow-Origin", origin);
			response.Headers.Add("Access-Control-Allow-Method", method);

			if (!string.IsNullOrEmpty(headers))
			{
				response.Headers.Add("Access-Control-Allow-Headers", headers);
			}

			response.Headers.Add("Access-Control-Max-Age", "1728000");

			return result;
		}

		public Message Favicon(Message message)
		{
			// Answers favicon requests with an empty 404 reply, without the local address check.
			Message result = Message.CreateMessage(MessageVersion.None, null);
			HttpResponseMessageProperty response = new HttpResponseMessageProperty();
			result.Properties[HttpResponseMessageProperty.Name] = response;

			response.StatusCode = HttpStatusCode.NotFound;

			return result;

		}
	}
}
