/*
 * Hosts a service on web HTTP endpoints that add cross-origin and no-cache headers to their
 * replies. The constructor adds one endpoint per base address, each with a large-quota
 * WebHttpBinding, a content-type mapper and a wrapper around the standard web HTTP behavior. When
 * the dispatcher is built, the wrapper installs an operation selector that sends OPTIONS requests
 * to an operation named OptionsRequest. It also adds a message inspector that stamps headers onto
 * each reply.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace XmlSigner
{
    public class CORSEnabledServiceHost : ServiceHost
    {
        /// <summary>
        /// endpointType is the contract exposed at every base address, while serviceType is only
        /// handed to the base host.
        /// </summary>
        public CORSEnabledServiceHost(Type serviceType, Type endpointType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
            CreateEndpoints(endpointType, baseAddresses);
        }

        private void CreateEndpoints(Type endpointType, params Uri[] baseAddresses)
        {
            // Every base address gets its own endpoint with the same contract; an https address
            // gets transport security and any other scheme gets none.
            foreach (Uri baseAddress in baseAddresses)
            {
                // 52,428,800 is 50 × 1024 × 1024 bytes, 16,384 is 16 × 1024 and 524,288 is 512 ×
                // 1024.
                const int _50_MEGABYTES = 52_428_800;
                const int _16_KILOBYTES = 16_384;
                const int _512_KILOBYTES = 524_288;

                // Buffered transfer with MaxBufferSize equal to MaxReceivedMessageSize lets a
                // whole message of up to 50 MB be read. The reader quotas let a single string or
                // array be that large too, while nesting is capped at 32 levels.
                ServiceEndpoint webEndpoint = AddServiceEndpoint(
                    endpointType,
                    new WebHttpBinding(baseAddress.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
                    {
	                    MaxBufferSize = _50_MEGABYTES,
	                    MaxBufferPoolSize = _512_KILOBYTES,
	                    MaxReceivedMessageSize = _50_MEGABYTES,
	                    ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas
	                    {
	                        MaxArrayLength = _50_MEGABYTES,
	                        MaxBytesPerRead = _16_KILOBYTES,
	                        MaxDepth = 32,
	                        MaxNameTableCharCount = _16_KILOBYTES,
	                        MaxStringContentLength = _50_MEGABYTES,
	                    },
	                    TransferMode = TransferMode.Buffered,
                    },
                    baseAddress);

                // The standard WebHttpBehavior is wrapped rather than added directly, so its setup
                // still runs but is followed by the dispatcher changes below.
                webEndpoint.Behaviors.Add(new MyWebHttpBehavior(new WebHttpBehavior()));

                WebHttpBinding webHttpBinding = (WebHttpBinding)webEndpoint.Binding;
                // The binding's existing mapper is passed in, but the replacement alone then
                // decides each request's body format.
                webHttpBinding.ContentTypeMapper = new MyContentTypeMapper(webHttpBinding.ContentTypeMapper);
            }
        }

        /// <summary>
        /// Picks the body format by Content-Type prefix, so parameters such as "; charset=utf-8"
        /// don't matter. Five JSON and JavaScript types map to Json; XML types, unknown types such
        /// as text/plain, and a null or empty header all map to Xml.
        /// </summary>
        private class MyContentTypeMapper : WebContentTypeMapper
        {
            public MyContentTypeMapper(WebContentTypeMapper innerMapper)
            {
            }

            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                if (!string.IsNullOrEmpty(contentType))
                {
                    if (contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Json;
                    }
                    if (contentType.StartsWith("application/x-javascript", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Json;
                    }
                    if (contentType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Json;
                    }
                    if (contentType.StartsWith("text/json", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Json;
                    }
                    if (contentType.StartsWith("text/x-javascript", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Json;
                    }
                    if (contentType.StartsWith("application/xml", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Xml;
                    }
                    if (contentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase))
                    {
                        return WebContentFormat.Xml;
                    }
                }
                return WebContentFormat.Xml;
            }
        }

        private class MyWebHttpBehavior : IEndpointBehavior
        {
            private readonly IEndpointBehavior _innerBehavior;

            public MyWebHttpBehavior(IEndpointBehavior innerBehavior)
            {
                _innerBehavior = innerBehavior;
            }

            void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
                _innerBehavior.AddBindingParameters(endpoint, bindingParameters);
            }

            void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                _innerBehavior.ApplyClientBehavior(endpoint, clientRuntime);
            }

            void IEndpointBehavior.ApplyDispatchBehavior(
                ServiceEndpoint endpoint,
                EndpointDispatcher endpointDispatcher)
            {
                // The inner behavior must run first because it installs the web operation
                // selector, which is then kept as the fallback of the OPTIONS-aware selector.
                _innerBehavior.ApplyDispatchBehavior(endpoint, endpointDispatcher);
                endpointDispatcher.DispatchRuntime.OperationSelector = new MyOperationSelector(endpointDispatcher.DispatchRuntime.OperationSelector);
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CORSMessageInspector());
            }

            void IEndpointBehavior.Validate(ServiceEndpoint endpoint)
            {
                _innerBehavior.Validate(endpoint);
            }

            private class CORSMessageInspector : IDispatchMessageInspector
            {
                /// <summary>
                /// No correlation state is needed, so BeforeSendReply receives null.
                /// </summary>
                public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
                {
                    return null;
                }

                public void BeforeSendReply(ref Message reply, object correlationState)
                {
                    // Reuses the reply's HttpResponseMessageProperty, or creates one and stores it
                    // under its standard name. Each header is added only if it is missing, so
                    // values set by an operation win.
                    var httpHeader = reply.Properties.Values.FirstOrDefault(current => current is HttpResponseMessageProperty) as HttpResponseMessageProperty;
                    
                    if (httpHeader == null)
                    {
                        httpHeader = new HttpResponseMessageProperty();
                        reply.Properties[HttpResponseMessageProperty.Name] = httpHeader;
                    }

                    if (httpHeader.Headers.Get("Access-Control-Allow-Origin") == null)
                    {
                        httpHeader.Headers.Add("Access-Control-Allow-Origin", "*");
                    }

                    if (httpHeader.Headers.Get("Cache-Control") == null)
                    {
                        httpHeader.Headers.Add("Cache-Control", "max-age=0,no-cache,no-store");
                    }
                }
            }
        }

        private class MyOperationSelector : IDispatchOperationSelector
        {
            private readonly IDispatchOperationSelector _originalSelector;

            public MyOperationSelector(IDispatchOperationSelector originalSelector)
            {
                _originalSelector = originalSelector;
            }

            /// <summary>
            /// A message without an HTTP request property, or with any method other than OPTIONS
            /// (case-insensitive), goes to the original selector. OPTIONS is routed to
            /// OptionsRequest without consulting it.
            /// </summary>
            string IDispatchOperationSelector.SelectOperation(ref Message message)
            {
                var httpRequest = message.Properties.Values.FirstOrDefault(current => current is HttpRequestMessageProperty) as HttpRequestMessageProperty;
                if (httpRequest == null || !string.Equals(httpRequest.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    return _originalSelector.SelectOperation(ref message);
                }

                return "OptionsRequest";
            }
        }
    }
}
