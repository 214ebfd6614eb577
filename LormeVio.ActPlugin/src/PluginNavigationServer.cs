/*
 * Runs a background listener on a local named pipe that reads one JSON line per connection, naming
 * an entity type and id, and asks the plugin context to open that record. The listener runs as a
 * long-running task. Each request is marshalled onto the UI thread through the supplied control
 * before the record is opened, and the outcome goes back as one JSON line with a success flag and
 * a message. Dispose cancels the token, then connects to its own pipe with an empty line so that
 * the blocking WaitForConnection returns and the loop sees the cancellation.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeVio.ActPlugin
{
    /// <summary>
    /// Local named-pipe bridge that receives requests to open records
    /// and dispatches them onto the WinForms message loop owned by ACT!.
    /// </summary>
    internal sealed class PluginNavigationServer : IDisposable
    {
        /// <summary>
        /// The listener and the shutdown client in SignalShutdown must use this same name, or
        /// Dispose cannot wake the listener.
        /// </summary>
        private const string PipeName = "LormeVio.ActPlugin.Navigation";

        private readonly ActPluginContext _context;
        private readonly Control _uiDispatcher;
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private Task _listenerTask;
        private bool _disposed;

        public PluginNavigationServer(ActPluginContext context, Control uiDispatcher)
        {
            _context = context;
            _uiDispatcher = uiDispatcher;
        }

        public void Start()
        {
            // Repeated calls keep the first listener, so only one loop ever runs per instance.
            if (_listenerTask != null)
            {
                return;
            }

            // LongRunning fits because the loop holds its thread blocked in WaitForConnection. The
            // token only prevents the start if it is already cancelled.
            _listenerTask = Task.Factory.StartNew(
                ListenLoop,
                _shutdown.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Cancelling before the wake-up connection is needed so that the woken loop sees
            // IsCancellationRequested and exits instead of serving the empty line.
            _shutdown.Cancel();
            SignalShutdown();

            try
            {
                // The wait is bounded to two seconds and its exceptions are ignored, so disposal
                // finishes even if the listener is still stuck.
                _listenerTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }

            _shutdown.Dispose();
        }

        private void ListenLoop()
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    // A fresh single-instance pipe is created for each connection, so clients are
                    // served strictly one after another.
                    using (var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        pipe.WaitForConnection();

                        // The connection that SignalShutdown makes is dropped here without being
                        // read.
                        if (_shutdown.IsCancellationRequested)
                        {
                            break;
                        }

                        HandleConnection(pipe);
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (IOException)
                {
                    // An IOException, such as a client leaving mid-exchange, ends the loop only
                    // during shutdown. Otherwise the loop continues with a new pipe.
                    if (_shutdown.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    PluginLogger.Error("ACT! navigation server failed.", ex);
                    // This pause keeps a repeating failure from spinning the loop.
                    Thread.Sleep(250);
                }
            }
        }

        private void HandleConnection(Stream pipe)
        {
            using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true))
            {
                writer.AutoFlush = true;

                // Only the first line is read, because the protocol is one request line per
                // connection.
                string json = reader.ReadLine();

                // An empty line, as sent by SignalShutdown, or a client closing without sending
                // anything, gets no reply.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                // Malformed JSON throws from ReadObject. ListenLoop's general handler catches it,
                // and the client gets no response.
                var request = DeserializeJson<NavigationRequest>(json);

                // A JSON null literal, or an object that does not cast to the request type,
                // produces this failure reply.
                if (request == null)
                {
                    WriteResponse(writer, new NavigationResponse(false, "ACT!-Navigationsanfrage konnte nicht gelesen werden."));
                    return;
                }

                WriteResponse(writer, ExecuteOnUiThread(request));
            }
        }

        private NavigationResponse ExecuteOnUiThread(NavigationRequest request)
        {
            if (_uiDispatcher == null || _uiDispatcher.IsDisposed)
            {
                return new NavigationResponse(false, "ACT!-Navigation ist nicht initialisiert.");
            }

            if (!_uiDispatcher.InvokeRequired)
            {
                return OpenEntity(request);
            }

            try
            {
                // Invoke blocks the pipe thread until the UI thread has run OpenEntity, so the
                // client's reply carries the real result. Failures of the marshalling call become
                // a failure response.
                return (NavigationResponse)_uiDispatcher.Invoke(new Func<NavigationResponse>(() => OpenEntity(request)));
            }
            catch (Exception ex)
            {
                PluginLogger.Error("ACT! navigation invoke failed.", ex);
                return new NavigationResponse(
                    false,
                    "ACT!-Navigation konnte nicht ausgeführt werden: " + ex.GetBaseException().Message);
            }
        }

        private NavigationResponse OpenEntity(NavigationRequest request)
        {
            try
            {
                string message;
                bool success = _context.TryOpenEntity(request.EntityType, request.EntityId, out message);
                return new NavigationResponse(
                    success,
                    message ?? (success ? "ACT!-Datensatz wurde geöffnet." : "ACT!-Datensatz konnte nicht geöffnet werden."));
            }
            catch (Exception ex)
            {
                PluginLogger.Error("ACT! entity could not be opened.", ex);
                return new NavigationResponse(
                    false,
                    "ACT!-Datensatz konnte nicht geöffnet werden: " + ex.GetBaseException().Message);
            }
        }

        private void SignalShutdown()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // The 150 ms timeout keeps Dispose from hanging when no listener is waiting.
                    // The timeout exception is swallowed.
                    client.Connect(150);

                    using (var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: false))
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine(string.Empty);
                    }
                }
            }
            catch
            {
            }
        }

        private static void WriteResponse(StreamWriter writer, NavigationResponse response)
        {
            writer.WriteLine(SerializeJson(response));
        }

        private static string SerializeJson<T>(T payload)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, payload);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T DeserializeJson<T>(string json)
            where T : class
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                // The "as" cast turns a result of the wrong type into null, which HandleConnection
                // reports as an unreadable request.
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Incoming JSON uses the keys entityType and entityId. Missing keys leave the properties
        /// null, and they are passed on to TryOpenEntity as null.
        /// </summary>
        [DataContract]
        private sealed class NavigationRequest
        {
            [DataMember(Name = "entityType")]
            public string EntityType { get; set; }

            [DataMember(Name = "entityId")]
            public string EntityId { get; set; }
        }

        /// <summary>
        /// This is serialised to the client as {"success":…,"message":…}. The private setters keep
        /// it fixed after construction.
        /// </summary>
        [DataContract]
        private sealed class NavigationResponse
        {
            public NavigationResponse(bool success, string message)
            {
                Success = success;
                Message = message;
            }

            [DataMember(Name = "success")]
            public bool Success { get; private set; }

            [DataMember(Name = "message")]
            public string Message { get; private set; }
        }
    }
}
