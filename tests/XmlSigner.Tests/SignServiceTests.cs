/*
 * Calls the sign service's HTTP endpoints directly, with no window, through a host that
 * ServiceHostFixture opens once for the class. The fixture adds itself as a behavior of the first
 * endpoint, and ApplyDispatchBehavior then registers it as a message inspector. From then on,
 * AfterReceiveRequest stamps every request with the address held in ClientAddress. xUnit builds a
 * new test class per test but shares the fixture, so the test constructor resets that address to
 * loopback. This keeps the test that switches to a foreign address from affecting the others.
 */
using System;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Xunit;

namespace XmlSigner.Tests
{
    /// <summary>
    /// Hosts the service as PortManager does, on a free local port. Mono's transport gives the client's
    /// address (RemoteEndpointMessageProperty) to POST requests only: the host here gives it to every
    /// request, as .NET's transport does, with the address that the test names.
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable, IEndpointBehavior, IDispatchMessageInspector
    {
        public readonly string Address = string.Format("http://localhost:{0}/", TestEnvironment.FreePort());
        /// <summary>
        /// Read for each message, so a change applies from the next request on.
        /// </summary>
        public string ClientAddress = "127.0.0.1";
        private readonly CORSEnabledServiceHost host;

        public ServiceHostFixture()
        {
            // The callback adds this fixture to the first endpoint only, so only requests to that
            // endpoint are inspected.
            host = TestEnvironment.OpenHost(Address, opening => opening.Description.Endpoints[0].Behaviors.Add(this));
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // This replaces any address the transport set, so the service sees ClientAddress
            // whatever the real sender was.
            request.Properties[RemoteEndpointMessageProperty.Name] = new RemoteEndpointMessageProperty(ClientAddress, 50000);
            // No correlation state is needed, because BeforeSendReply does nothing.
            return null;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }

        public void Dispose()
        {
            host.Close();
        }
    }

    public class SignServiceTests : IClassFixture<ServiceHostFixture>
    {
        private readonly ServiceHostFixture fixture;
        private readonly string address;
        private readonly HttpClient client = TestEnvironment.Client();

        public SignServiceTests(ServiceHostFixture fixture)
        {
            this.fixture = fixture;
            fixture.ClientAddress = "127.0.0.1";
            address = fixture.Address;
        }

        [Fact]
        public void GetVersion_AnswersAssemblyVersionAndCapabilities()
        {
            var json = client.GetStringAsync(address + "getVersion").Result;

            // The whole JSON string is compared, so key order, capability order and the assembly
            // version must all match.
            Assert.Equal("{\"Capabilities\":[\"xades_bes\",\"xades_b\"],\"Version\":\"" +
                typeof(SignService).Assembly.GetName().Version + "\"}", json);
        }

        [Fact]
        public void RegisterPort_ThenGetPortAnswersItForThatIdOnly()
        {
            Assert.Equal("{\"result\":true}", client.GetStringAsync(address + "registerPort?idToRegister=ServiceTest&port=47115").Result);

            // The id is registered in mixed case and asked for in upper case, so the lookup
            // ignores case. An id that was never registered answers -1.
            Assert.Equal("{\"port\":47115}", client.GetStringAsync(address + "getPort?id=SERVICETEST").Result);
            Assert.Equal("{\"port\":-1}", client.GetStringAsync(address + "getPort?id=unknown").Result);
        }

        [Fact]
        public void Favicon_AnswersNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(address + "favicon.ico").Result.StatusCode);
        }

        private HttpResponseMessage Preflight(string headers)
        {
            // A CORS preflight for a POST to sign, sent from a foreign origin.
            var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), address + "sign");
            request.Headers.Add("Origin", "http://page.example");
            request.Headers.Add("Access-Control-Request-Method", "POST");
            if (headers != null)
            {
                request.Headers.Add("Access-Control-Request-Headers", headers);
            }
            return client.SendAsync(request).Result;
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            // GetValues throws when the header is missing, so this is used only for headers the
            // response must carry.
            return string.Join(",", response.Headers.GetValues(name));
        }

        [Fact]
        public void Options_AnswersPreflightForTheRequestingOrigin()
        {
            var response = Preflight("Content-Type");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("http://page.example", Header(response, "Access-Control-Allow-Origin"));
            Assert.Equal("POST", Header(response, "Access-Control-Allow-Method"));
            Assert.Equal("Content-Type", Header(response, "Access-Control-Allow-Headers"));
            Assert.Equal("1728000", Header(response, "Access-Control-Max-Age"));
            // The requested headers are echoed back in Allow-Headers, and a preflight that asks
            // for none gets no such header.
            Assert.False(Preflight(null).Headers.Contains("Access-Control-Allow-Headers"));
        }

        [Fact]
        public void RequestFromAnotherMachine_IsForbidden()
        {
            // Set after the constructor's reset, this address affects only this test. A client
            // outside the machine is refused both on the preflight and on the POST.
            fixture.ClientAddress = "192.0.2.10";

            Assert.Equal(HttpStatusCode.Forbidden, Preflight(null).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, client.PostAsync(address + "sign", new StringContent("<doc/>")).Result.StatusCode);
        }
    }
}
