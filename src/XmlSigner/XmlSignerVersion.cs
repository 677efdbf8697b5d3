/*
 * Response shape reporting the service's assembly version and its supported signature
 * capabilities.
 */
using System;

namespace XmlSigner
{
	public class XmlSignerVersion
	{
		public string Version { get; set; }
		public string[] Capabilities { get; set; }
	}
}
