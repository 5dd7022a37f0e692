// Stand-in for the web server in front of the services: listens on 127.0.0.1, turns each request
// into an HttpRequest message (method, path and query, body, API key header), sends it to TagHttp
// and writes back the HttpResponse's status, content type and body.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace TagServiceHost
{
    public sealed class WebServer : IDisposable
    {
        /// <summary>The header that carries the caller's API key.</summary>
        public const string ApiKeyHeader = "x-api-key";

        private readonly HttpListener _listener = new HttpListener();
        private readonly MessageBroker _broker;

        public WebServer(MessageBroker broker, int port)
        {
            _broker = broker;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                using var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new HttpRequest(context.Request.HttpMethod, context.Request.RawUrl, body.ToArray()) { Origin = "WebServer" };
                request.Header.ApiKey = context.Request.Headers[ApiKeyHeader];

                var reply = _broker.Request(request, MessageBroker.DefaultTimeout);
                var response = reply as HttpResponse
                    ?? (reply?.HasError == true
                        ? HttpUtility.CreateHttpResponse(request, reply.Error)
                        : HttpUtility.CreateHttpResponse(request, HttpStatusCode.ServiceUnavailable));

                context.Response.StatusCode = response.StatusCode;
                if (response.HttpContentType != null)
                {
                    context.Response.ContentType = response.HttpContentType;
                }
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                Console.Error.WriteLine($"[WebServer] error: {e.Message}");
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
