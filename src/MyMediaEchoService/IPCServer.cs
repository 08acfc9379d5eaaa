/*
 * Exposes one service contract over two WCF endpoints, an HTTP one that speaks JSON and a local
 * named pipe, and tears both down again. Start builds the JSON host first and decorates every
 * operation of its contract before opening it: each call passes through a password-checking
 * invoker, string-only wrapped bodies get a custom formatter, and any failure is answered as a
 * JSON string. The pipe host gets none of these behaviours. Stop closes whichever hosts exist,
 * aborting any that fail to close, and leaves both fields null.
 */
using System;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;

namespace MyMediaEchoService
{
    /// <summary>
    /// Hosts IPCConnection twice: REST/JSON at ConfigurationStatic.WCFAddressJSON (beside the web
    /// console's listener on the same port, /api being the longer prefix) and net.pipe at
    /// ConfigurationStatic.WCFAddress for local clients.
    /// </summary>
    public class IPCServer
    {
        /// <summary>
        /// Both hosts are null until Start runs and are set back to null by Stop.
        /// </summary>
        private WebServiceHost _jsonHost = null;
        private ServiceHost _pipeHost = null;

        /// <summary>
        /// The account record that api/account/UserInfo returns.
        /// </summary>
        public class UserInfoData
        {
            public string Email { get; set; }
        }

        public void Start()
        {
            Logger.Log("Starting IPC server on " + ConfigurationStatic.WCFAddressJSON + " and " + ConfigurationStatic.WCFAddress);

            // HTTPS transport security is used only when UseHTTPS is set; otherwise plain HTTP.
            // The string content quota reuses the message size limit, so a single JSON string may
            // be as large as the whole message.
            var webBinding = new WebHttpBinding(ConfigurationStatic.UseHTTPS ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None);
            webBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
            webBinding.MaxBufferSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
            webBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
            webBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxReceivedMessageSize;

            // The endpoint's relative address is empty, so each operation's UriTemplate resolves
            // directly under the JSON base address.
            _jsonHost = new WebServiceHost(typeof(IPCConnection), new Uri(ConfigurationStatic.WCFAddressJSON));
            var endpoint = _jsonHost.AddServiceEndpoint(typeof(IIPCConnection), webBinding, "");
            // Replies default to JSON, and the error behaviour sits on the same endpoint, so
            // failures also come back as JSON.
            endpoint.Behaviors.Add(new WebHttpBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            endpoint.Behaviors.Add(new JsonErrorBehavior());
            // The API sits on the console port, so it asks for the same password as the console
            foreach (var operation in endpoint.Contract.Operations)
            {
                // Every operation gets the password check, whatever its template or parameters.
                operation.Behaviors.Add(new PasswordCheckBehavior());
                // The custom formatter goes only to WebInvoke operations whose template takes
                // nothing from the URL (no "{"), whose request body has more than one part, and
                // all of whose parts are strings. An operation with four string parameters and a
                // plain template qualifies; one with a single string or a WebGet keeps the default
                // formatter.
                var invoke = operation.Behaviors.Find<WebInvokeAttribute>();
                var parts = operation.Messages[0].Body.Parts;
                if (invoke != null && !invoke.UriTemplate.Contains("{") && parts.Count > 1 && parts.All(p => p.Type == typeof(string)))
                    operation.Behaviors.Add(new WrappedStringsFormatter());
            }
            // If opening the JSON host throws, Start stops here and the pipe host is never
            // created.
            _jsonHost.Open();
            Logger.Log("JSON endpoint open.");

            var pipeBinding = new NetNamedPipeBinding();
            pipeBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
            pipeBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
            pipeBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxReceivedMessageSize;

            // No base address is given, so the pipe endpoint's address comes entirely from
            // WCFAddress.
            _pipeHost = new ServiceHost(typeof(IPCConnection));
            _pipeHost.AddServiceEndpoint(typeof(IIPCConnection), pipeBinding, ConfigurationStatic.WCFAddress);
            _pipeHost.Open();
            Logger.Log("Named pipe endpoint open.");
        }

        public void Stop()
        {
            // Either entry may be null if Start never ran or stopped part way; those entries are
            // skipped.
            foreach (ServiceHostBase host in new ServiceHostBase[] { _jsonHost, _pipeHost })
            {
                if (host == null) continue;
                try
                {
                    // Close shuts the host down gracefully; if it throws, Abort tears it down at
                    // once, so the loop still goes on to the other host.
                    host.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log("Error closing IPC host - " + ex.ToString());
                    host.Abort();
                }
            }
            _jsonHost = null;
            _pipeHost = null;
        }

        /// <summary>
        /// Answers a failed call with 500 and the error as a JSON string, such as
        /// "DllNotFoundException: mpr.dll". (Mono cannot write its own fault for a request that
        /// fails to deserialize: the write throws on a pool thread and ends the process.)
        /// </summary>
        class JsonErrorBehavior : IEndpointBehavior, IErrorHandler
        {
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // Registering on the channel dispatcher makes this handler see errors from every
                // operation dispatched on that channel.
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
            }

            /// <summary>
            /// Returning true marks the error as handled, so WCF does not go on to abort the
            /// session and instance context.
            /// </summary>
            public bool HandleError(Exception error)
            {
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                // Unwraps reflection and aggregate wrappers, so the reply names the underlying
                // cause. The loop stops at the first exception that is neither kind, or that has
                // no inner exception.
                while ((error is System.Reflection.TargetInvocationException || error is AggregateException) && error.InnerException != null)
                    error = error.InnerException;
                Logger.Log("IPC call failed - " + error.ToString());
                // The body is a single JSON string made of the exception's type name, a colon and
                // its message. The action is empty.
                fault = Message.CreateMessage(version, "", error.GetType().Name + ": " + error.Message, new DataContractJsonSerializer(typeof(string)));
                // The body format property makes the web encoder write JSON instead of XML. The
                // HTTP property sets the 500 status and the content type.
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                var response = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.InternalServerError };
                response.Headers[HttpResponseHeader.ContentType] = "application/json";
                fault.Properties.Add(HttpResponseMessageProperty.Name, response);
            }
        }

        /// <summary>
        /// Reads every parameter of a wrapped JSON body of strings (ConnectNetworkDrive's four): Mono's
        /// formatter reads the first one only, then fails and answers an empty 200 without calling.
        /// </summary>
        class WrappedStringsFormatter : IOperationBehavior, IDispatchMessageFormatter
        {
            /// <summary>
            /// The original formatter is kept only to write replies.
            /// </summary>
            private IDispatchMessageFormatter _inner;
            /// <summary>
            /// Holds the body part names in declaration order; a name's index here is its parameter
            /// index.
            /// </summary>
            private string[] _names;

            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
            public void Validate(OperationDescription operationDescription) { }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                // Runs once for this operation before any request arrives. Each operation gets its
                // own instance, so these fields belong to one operation only.
                _inner = dispatchOperation.Formatter;
                _names = operationDescription.Messages[0].Body.Parts.Select(p => p.Name).ToArray();
                dispatchOperation.Formatter = this;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // WCF hands a JSON body to the formatter as XML. The object becomes a "root"
                // element with one child per member, so {"a":"x","b":"y"} reads as root containing
                // a = x and b = y.
                var reader = message.GetReaderAtBodyContents();
                reader.ReadStartElement("root");
                while (reader.IsStartElement())
                {
                    // Members whose names match no parameter are skipped, and name matching is
                    // case-sensitive. A parameter absent from the body is left as allocated. If a
                    // member appears twice, the later value wins.
                    int i = Array.IndexOf(_names, reader.LocalName);
                    if (i < 0) reader.Skip();
                    else parameters[i] = reader.ReadElementContentAsString();
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                // Replies pass through unchanged.
                return _inner.SerializeReply(messageVersion, parameters, result);
            }
        }

        /// <summary>
        /// Applies WebServer's rule to the API: when RequirePassword is set, each call needs Basic
        /// credentials that UsernamePasswordValidator accepts, else it is answered 401.
        /// </summary>
        class PasswordCheckBehavior : IOperationBehavior
        {
            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
            public void Validate(OperationDescription operationDescription) { }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                // The existing invoker is wrapped rather than replaced, so an authorised call
                // still runs exactly as before.
                dispatchOperation.Invoker = new PasswordCheckInvoker(dispatchOperation.Invoker);
            }
        }

        class PasswordCheckInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _inner;
            /// <summary>
            /// One validator per operation, shared by all concurrent calls to it.
            /// </summary>
            private readonly UsernamePasswordValidator _validator = new UsernamePasswordValidator();

            public PasswordCheckInvoker(IOperationInvoker inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// Only the start of a call is checked; input allocation and completion pass straight
            /// through.
            /// </summary>
            public object[] AllocateInputs() { return _inner.AllocateInputs(); }
            public bool IsSynchronous { get { return _inner.IsSynchronous; } }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { return _inner.InvokeEnd(instance, out outputs, result); }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                // On the asynchronous path, a denied call throws after Denied has already set 401
                // and the challenge header.
                if (Denied())
                    throw new UnauthorizedAccessException("Invalid username/password");
                return _inner.InvokeBegin(instance, inputs, callback, state);
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // On the synchronous path, a denied call returns a null result without reaching
                // the service, so the reply carries the 401 set in Denied.
                if (Denied())
                {
                    outputs = new object[0];
                    return null;
                }
                return _inner.Invoke(instance, inputs, out outputs);
            }

            private bool Denied()
            {
                // When RequirePassword is off, no header is read at all.
                if (!DynamicConfigurationManager.DynamicConfiguration.RequirePassword || Authorised())
                    return false;
                Logger.Log("IPC: invalid or missing username/password");
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                // A Basic challenge makes a browser prompt for a username and password.
                WebOperationContext.Current.OutgoingResponse.Headers.Add("WWW-Authenticate", "Basic realm=\"\"");
                return true;
            }

            private bool Authorised()
            {
                string header = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
                if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    return false;
                try
                {
                    // Substring(6) drops "Basic ". The rest is base64 that decodes as UTF-8 to
                    // "user:password". Splitting at the first colon lets passwords contain colons:
                    // "a:b:c" gives user "a" and password "b:c".
                    string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    int colon = pair.IndexOf(':');
                    if (colon < 0) return false;
                    // Success means Validate returned without throwing. A SecurityTokenException
                    // counts as rejection, and so does a FormatException from bad base64; any
                    // other exception propagates.
                    _validator.Validate(pair.Substring(0, colon), pair.Substring(colon + 1));
                    return true;
                }
                catch (SecurityTokenException)
                {
                    return false;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }
    }
}
