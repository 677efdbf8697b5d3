/*
 * Response shapes for the port lookup and port registration calls.
 */
namespace XmlSigner
{
	public class XmlSignerPort
	{
		public int port { get; set; }
	}

    public class XmlSignerRegistration
    {
        public bool result { get; set; }
    }
}
