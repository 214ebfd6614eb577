// The connector's side of the plug-in's two protocols, for the plug-in tests: a loopback listener in
// place of the dial routes, and the navigation pipe's client line by line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LormeVio.ActHostExample;

namespace LormeVio.ActPlugin.Tests
{
    /// <summary>
    /// Listens on 127.0.0.1 in the connector's place, records each dial request and answers it as told,
    /// also with the answers the running connector does not give (404, 405, 500).
    /// </summary>
    internal sealed class LoopbackBridge : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackBridge(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>Status and JSON body for a request path; by default every dial succeeds.</summary>
        public Func<string, Tuple<int, string>> Answer { get; set; } = path => Tuple.Create(200, "{\"success\":true,\"message\":\"Wahl gestartet\"}");

        public List<string> Requests { get; } = new List<string>();

        private void OnRequest(IAsyncResult pending)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(pending);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body;
            Tuple<int, string> answer = Answer(context.Request.Url.AbsolutePath);
            lock (Requests)
            {
                Requests.Add(request);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
            context.Response.StatusCode = answer.Item1;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    internal static class NavigationPipe
    {
        /// <summary>Sends one request line on the plug-in's pipe and returns the answer line, while ACT!'s UI thread keeps pumping.</summary>
        public static string Send(string request)
        {
            return ActHost.Pump(Task.Run(() =>
            {
                // Mono serves one pipe client at a time and needs a moment to open the next instance.
                Thread.Sleep(300);
                using (var pipe = new NamedPipeClientStream(".", "LormeVio.ActPlugin.Navigation", PipeDirection.InOut))
                {
                    pipe.Connect(4000);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine(request);
                    return new StreamReader(pipe, Encoding.UTF8).ReadLine();
                }
            }));
        }
    }
}
