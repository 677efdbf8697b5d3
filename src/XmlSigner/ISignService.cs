/*
 * Declares a WCF web contract that maps HTTP verbs and URI templates onto service operations: an
 * OPTIONS handler, a favicon GET, three GET queries answered as JSON, and two XML POST endpoints.
 * Operations typed with Message get and return the raw message, so the implementing class reads
 * request bodies and builds responses itself.
 */
using System;
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace XmlSigner
{
    [ServiceContract]
    public interface ISignService
    {
        /// <summary>
        /// The "*" template matches every path, so an OPTIONS request to any URL is routed here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "*",
                    RequestFormat = WebMessageFormat.Xml,
                    ResponseFormat = WebMessageFormat.Xml,
                    BodyStyle = WebMessageBodyStyle.Bare)]
        Message OptionsRequest(Message request);

        [OperationContract]
        [WebInvoke(Method = "GET",
                   UriTemplate = "favicon.ico",
                   RequestFormat = WebMessageFormat.Xml,
                   ResponseFormat = WebMessageFormat.Xml)]
        Message Favicon(Message request);

        [OperationContract]
        [WebInvoke(Method = "GET",
                   ResponseFormat = WebMessageFormat.Json,
                   UriTemplate = "getPort?id={id}")]
        XmlSignerPort GetPort(string id);

        /// <summary>
        /// WCF converts port from the query string to int, so its value must be a valid integer.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
                   ResponseFormat = WebMessageFormat.Json,
                   UriTemplate = "registerPort?idToRegister={idToRegister}&port={port}")]
        XmlSignerRegistration RegisterPort(string idToRegister, int port);

        [OperationContract]
        [WebInvoke(Method = "GET",
                   ResponseFormat = WebMessageFormat.Json,
                   UriTemplate = "getVersion")]
        XmlSignerVersion GetVersion();

        /// <summary>
        /// Bare body style hands over the request body unwrapped, and signNoDialog below uses the
        /// same form on its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                   UriTemplate = "sign",
                   RequestFormat = WebMessageFormat.Xml,
                   ResponseFormat = WebMessageFormat.Xml,
                   BodyStyle = WebMessageBodyStyle.Bare)]
        Message Sign(Message request);

        [OperationContract]
        [WebInvoke(Method = "POST",
                   UriTemplate = "signNoDialog",
                   RequestFormat = WebMessageFormat.Xml,
                   ResponseFormat = WebMessageFormat.Xml,
                   BodyStyle = WebMessageBodyStyle.Bare)]
        Message SignNoDialog(Message request);
    }
}
