/*
 * Runs a small local HTTP server that maps URLs of the form /api/{controller}/{action} to public
 * methods of IBaseController classes found by reflection. Run builds the route table with
 * ConfigRouter, starts the listener and starts a thread that keeps accepting requests.
 * ListenerCallback handles each request through CreateResponse and writes the method's return
 * value as JSON. Request bodies are parsed as query strings and turned into action parameters
 * through JSON with upper-cased names. Stop closes the listener, which also ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Reflection;
using TaldaZo.Model.Controllers;
using System.IO;
using TaldaZo.Model.CustomException;
using TaldaZo.SelfHost.Controllers;
using System.Threading;
using TaldaZo.SelfHost.Cross;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TaldaZo.Model.Api.Controllers.Certificate;
using TaldaZo.Helper;

namespace TaldaZo.SelfHost.Startup
{
    public class Startup
    {
        public void Run(string Domain)
        {
            // Routes are built before the listener starts, so the first request already finds
            // them. Domain must be a valid HttpListener prefix ending in '/'.
            ConfigRouter();
            IsRun = true;
            _HttpListener = new HttpListener();
            _HttpListener.Prefixes.Add(Domain);
            _HttpListener.Start();
            _ResponseThread = new Thread(RunResponseThread);
            _ResponseThread.Start();
        }

        public List<RouterApi> _RouterApis;
        public string Domain;

        public HttpListener _HttpListener;
        public Thread _ResponseThread;

        public bool IsRun = false;

        public void RunResponseThread()
        {
            try
            {
                while (_HttpListener.IsListening)
                {
                    // Waits until the pending BeginGetContext has received a request before asking
                    // for the next one. Once the listener is closed, IsListening turns false or
                    // the call throws, and the empty catch ends the thread quietly.
                    _HttpListener.BeginGetContext(new AsyncCallback(ListenerCallback), _HttpListener).AsyncWaitHandle.WaitOne();
                }
            }
            catch { }
        }

        public void ListenerCallback(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;

            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                // Stop closed the listener while this wait was pending: there is no request.
                return;
            }
            try
            {
                var responseObj = CreateResponse(context);
                var str = JsonConvert.SerializeObject(responseObj);
                var data = Encoding.UTF8.GetBytes(str);
                context.Response.ContentType = "application/json";

                // Cross clears all headers, adds the content type and CORS headers itself, and
                // echoes the caller's Origin only when one was sent.
                context.Response.Cross(context.Request.Headers["Origin"]);

                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.OutputStream.Flush();
                context.Response.OutputStream.Close();

            }
            catch (Exception)
            {
                // Any failure in routing, in the action or in serialization is answered with
                // status 404.
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private object CreateResponse(HttpListenerContext context)
        {
            var Request = context.Request;
            var uriTail = Request.Url.AbsolutePath;
            // For example /api/Signning/Sign splits into api, Signning and Sign. Any other segment
            // count, or a first segment other than api in any letter case, is rejected.
            var splitUrl = uriTail.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (splitUrl.Count != 3) throw new CustomException();
            if (!splitUrl[0].ToUpper().Equals("Api".ToUpper())) throw new CustomException();

            // Matching ignores case and appends Controller to the segment. SingleOrDefault throws
            // if two controllers, or two overloads of an action, share a name, and that request
            // also ends as 404.
            var apiController = _RouterApis.Where(p => p.Controller.Name.ToUpper().Equals($"{splitUrl[1]}Controller".ToUpper())).SingleOrDefault();
            if (apiController == null) throw new CustomException();

            var apiAction = apiController.Actions.Where(p => p.Name.ToUpper().Equals(splitUrl[2].ToUpper())).SingleOrDefault();
            if (apiAction == null) throw new CustomException();

            // Only GET and POST are accepted. A request carrying an Origin header must come from
            // an origin listed in the AllowedOrigins setting.
            if (!new List<string>() { "GET", "POST" }.Contains(context.Request.HttpMethod.ToUpper())) throw new CustomException();
            if (!CrossHelper.IsAllowedOrigin(Request.Headers["Origin"])) throw new CustomException();

            // A new controller instance is created for each request, so controllers keep no state
            // between calls.
            var obj = Activator.CreateInstance(apiController.Controller);
            object[] parameters = null;
            if (apiAction.GetParameters().Count() != 0)
            {
                // The body is read as a query string, converted to JSON with upper-cased names,
                // and every parameter is deserialized from that same JSON. A parameter whose
                // conversion fails receives null instead of raising an error.
                var body = new StreamReader(Request.InputStream, Request.ContentEncoding).ReadToEnd();
                var dict = QueryStringHelper.QueryStringToDict(body);
                var dictString = SerializeObject(dict);

                parameters = apiAction.GetParameters().Select(p => DeserializeObject(dictString, p.ParameterType)).ToArray();
            }
            return apiAction.Invoke(obj, parameters);
        }

        public class UpperCaseContractResolver : DefaultContractResolver
        {
            protected override string ResolvePropertyName(string propertyName)
            {
                // Upper-cases each name before the default resolution, so certSerial and
                // CertSerial both become CERTSERIAL and names match regardless of case.
                return base.ResolvePropertyName(propertyName.ToUpper());
            }
        }

        public object DeserializeObject(string body, Type type)
        {
            try
            {
                return JsonConvert.DeserializeObject(body, type, new JsonSerializerSettings() { ContractResolver = new UpperCaseContractResolver() });
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string SerializeObject(object body)
        {
            try
            {
                return JsonConvert.SerializeObject(body, new JsonSerializerSettings() { ContractResolver = new UpperCaseContractResolver() });
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void ConfigRouter()
        {
            var type = typeof(IBaseController);
            // Actions are the public, non-virtual instance methods a controller declares itself,
            // so methods inherited from object are not routable.
            _RouterApis = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes())
                           .Where(p => type.IsAssignableFrom(p))
                           .Where(p => p.IsClass).Where(p => p.IsPublic)
                           .Select(p => new RouterApi()
                           {
                               Controller = p,
                               Actions = p.GetMethods()
                                    .Where(q => q.IsPublic)
                                    .Where(q => !q.IsVirtual)
                                    .Where(q => !q.IsStatic)
                                    .Where(q => q.DeclaringType == p)
                                    .ToList()
                           }).ToList();
        }

        public void Stop()
        {
            if (_HttpListener != null)
            {
                try
                {
                    // Errors while shutting the listener down are ignored, so IsRun is still
                    // cleared and the thread is still aborted.
                    _HttpListener.Close();
                    _HttpListener.Stop();
                }
                catch { }
            }
            IsRun = false;
            if (_ResponseThread != null)
            {
                _ResponseThread.Abort();
            }
        }
    }
}
