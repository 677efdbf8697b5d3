/*
 * Wraps WCF's ClientBase for contract T: the constructor hands a binding and endpoint address to
 * the base class, and Proxy returns the base class's typed Channel.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace XmlSigner.Core
{
    /// <summary>
    /// WCF-клиент сервиса, контракт которого задан интерфейсом T
    /// </summary>
    public class ServiceClient<T> : ClientBase<T> where T : class
    {
        public ServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public T Proxy
        {
            get
            {
                return Channel;
            }
        }
    }
}
