/*
 * Runs a loopback-only HTTP service on a background thread. Start reads the token and an optional
 * port from the environment, opens the listener and starts ServerLoop, which accepts one
 * connection at a time and hands it to HandleClient. HandleClient parses the request line, headers
 * and body, and rejects any request whose auth header differs from the token. The rest go to
 * Route, which maps the path to a ReportExporter call. RunOnUiThread queues model work through the
 * shared _host and blocks until it finishes or times out. Stop clears _running and stops the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Dialogs;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Localization;

namespace ApartmentValidation
{
    /// <summary>
    /// Local HTTP diagnostics. Bound to the loopback address and protected by a token header; the token
    /// comes from an environment variable and without it the listener never starts. This server emits
    /// JSON by hand.
    /// </summary>
    internal static class DiagServer
    {
        public const string TokenEnvVar = "IDSCORE_DIAG_TOKEN";
        public const string PortEnvVar = "IDSCORE_DIAG_PORT";
        private const int DefaultPort = 4777;
        /// <summary>
        /// Passed to ManualResetEventSlim.Wait, which takes milliseconds, so 120000 is two minutes.
        /// </summary>
        private const int UiWaitMilliseconds = 120000; // 2 min
        /// <summary>
        /// When Content-Length exceeds this, ReadBody returns Messages.Empty and does not read the
        /// body.
        /// </summary>
        private const int MaxBodyBytes = 1024 * 1024; // 1 MB ceiling on a POSTed query

        private static TcpListener _listener;
        private static string _token;
        /// <summary>
        /// Created once in Start and shared by every request; RunOnUiThread depends on it being
        /// set.
        /// </summary>
        private static App.Ui.RevitDispatcher _host;
        /// <summary>
        /// Volatile so that ServerLoop, on its own thread, sees a change made by Stop without a
        /// cached value.
        /// </summary>
        private static volatile bool _running;

        /// <summary>Starts the listener once, idempotently, if the token environment variable is set.</summary>
        public static void Start()
        {
            // Repeated calls while running return here, so only one listener and one loop thread
            // ever exist.
            if (_running) return;
            _token = (Environment.GetEnvironmentVariable(Messages.DiagTokenVariable) ?? Messages.Empty()).Trim();
            // A token shorter than 8 characters after trimming counts as absent, and nothing is
            // opened.
            if (_token.Length < 8) return; // disabled: a non-authenticated port must never start

            int port = DefaultPort;
            string portText = Environment.GetEnvironmentVariable(Messages.DiagPortVariable);
            // The override is used only when it parses as an invariant integer strictly between
            // 1024 and 65536; "80" or "70000" both fall back to DefaultPort 4777.
            if (!string.IsNullOrWhiteSpace(portText) && int.TryParse(portText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int customPort) && customPort > 1024 && customPort < 65536)
            {
                port = customPort;
            }

            try
            {
                // The host is created before the listener, so the first accepted request already
                // has a dispatcher.
                _host = App.Ui.RevitDispatcher.Create();
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                // Set before the thread starts, otherwise ServerLoop's while condition would be
                // false and the thread would exit at once.
                _running = true;

                Thread thread = new Thread(ServerLoop) { IsBackground = true, Name = Messages.ThreadName };
                thread.Start();

                Logger.AppendLine(Messages.ListenPrefix + port);
            }
            catch (Exception ex)
            {
                // Any failure, such as the port already being in use, leaves the service off, and
                // a later Start call can try again.
                _running = false;
                Logger.AppendLine(Messages.StartFailedPrefix + ex.Message);
            }
        }

        /// <summary>Stops the listener.</summary>
        public static void Stop()
        {
            // Clearing the flag first means the exception AcceptTcpClient throws when the listener
            // stops is not logged, and the loop ends.
            _running = false;
            try { _listener?.Stop(); } catch { }
            _listener = null;
        }

        private static void ServerLoop()
        {
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    // Blocks until a client connects; requests are served one at a time on this
                    // thread, so a slow request delays the next one.
                    client = _listener.AcceptTcpClient();
                    HandleClient(client);
                }
                catch (Exception ex)
                {
                    if (_running) Logger.AppendLine(Messages.ServerLoopFailedPrefix + ex.Message);
                }
                finally
                {
                    // Each connection carries exactly one request and is closed after the response
                    // or after a failure.
                    try { client?.Close(); } catch { }
                }
            }
        }

        private static void HandleClient(TcpClient client)
        {
            // 15 s to receive and 60 s to send; a stalled read throws, and ServerLoop catches and
            // logs the exception.
            client.ReceiveTimeout = 15000;
            client.SendTimeout = 60000;

            using (NetworkStream stream = client.GetStream())
            {
                string requestLine = ReadLine(stream);
                if (string.IsNullOrEmpty(requestLine)) return;

                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                // Headers end at the first empty line; lines without a colon are ignored, names
                // compare case-insensitively and a repeated name keeps its last value.
                while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                // For "GET /levels?x=1 HTTP/1.1" the path is "/levels?x=1"; a request line with no
                // space falls back to Messages.Slash.
                string[] parts = requestLine.Split(' ');
                string path = parts.Length > 1 ? parts[1] : Messages.Slash;
                string body = ReadBody(stream, headers);

                // The header must equal the token exactly, case-sensitive, and a missing header is
                // rejected the same way.
                if (!headers.TryGetValue(Messages.AuthHeader, out string auth) || !string.Equals(auth, _token, StringComparison.Ordinal))
                {
                    string denied = JsonWriter.Begin().Add(Messages.FieldError, Messages.ErrorUnauthorized).ToString();
                    WriteResponse(stream, 403, denied);
                    return;
                }

                string payload;
                try
                {
                    payload = Route(path, body);
                }
                catch (Exception ex)
                {
                    // Route failures are logged with the path and still answered with status 200,
                    // with the message in the error field.
                    Logger.AppendException(Messages.DiagErrorPrefix + path, ex);
                    payload = JsonWriter.Begin().Add(Messages.FieldError, ex.Message).ToString();
                }

                WriteResponse(stream, 200, payload);
            }
        }

        /// <summary>
        /// Reads up to '\n' one byte at a time and drops '\r'. Each byte becomes one char, so the
        /// text is read as single-byte. At end of stream it returns what was read so far, which is
        /// empty when the client has closed.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n') break;
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }

        private static string ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            if (!headers.TryGetValue(Messages.HeaderContentLength, out string contentLength) || !int.TryParse(contentLength, out int len) || len <= 0)
            {
                return Messages.Empty();
            }

            // An oversized body is left unread in the stream, and the route gets an empty body.
            if (len > MaxBodyBytes) return Messages.Empty();

            byte[] buffer = new byte[len];
            int read = 0;
            while (read < len)
            {
                int chunk = stream.Read(buffer, read, len - read);
                // If the client closes early, the body is decoded from the bytes that did arrive.
                if (chunk <= 0) break;
                read += chunk;
            }
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        private static void WriteResponse(Stream stream, int code, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? Messages.Empty());
            // Content-Length is the UTF-8 byte count, not the char count; "é" counts as 2.
            byte[] header = Encoding.ASCII.GetBytes(
                Messages.HttpLinePrefix + code + (code == 200 ? Messages.HttpStatusOk : Messages.HttpStatusBadRequest) +
                Messages.HttpHeaderContentLength + bodyBytes.Length + Messages.HttpHeaderEnd);
            stream.Write(header, 0, header.Length);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Dispatches a route to the model work. Routes that touch the model run on the UI thread via
        /// the external event host.
        /// </summary>
        private static string Route(string path, string body)
        {
            string query = Messages.Empty();
            int q = path.IndexOf('?');
            // The query string is split off before matching; only the log route uses it.
            if (q >= 0)
            {
                query = path.Substring(q + 1);
                path = path.Substring(0, q);
            }

            // Trailing slashes and case are ignored, so "/Levels/" becomes "/levels". A bare "/"
            // becomes empty and serves project info.
            string normalized = path.TrimEnd('/').ToLowerInvariant();

            if (normalized.Length == 0 || normalized == Messages.RouteProjectInfo)
                return RunOnUiThread((uiApp) => ReportExporter.BuildProjectInfo(uiApp));
            if (normalized == Messages.RouteLevels)
                return RunOnUiThread((uiApp) => ReportExporter.ListLevels(uiApp));
            if (normalized == Messages.RouteAreaSchemes)
                return RunOnUiThread((uiApp) => ReportExporter.ListAreaSchemes(uiApp));
            if (normalized == Messages.RouteQuery)
                return RunOnUiThread((uiApp) => ReportExporter.QueryElements(uiApp, body));
            if (normalized == Messages.RouteLevelRooms)
                return RunOnUiThread((uiApp) => ReportExporter.GetLevelRoomGeometry(uiApp, body));
            if (normalized == Messages.RouteGeometry)
                return RunOnUiThread((uiApp) => ReportExporter.GetElementGeometrySummary(uiApp, body));
            if (normalized == Messages.RouteRooms)
                return RunOnUiThread((uiApp) => ReportExporter.GetRoomsSummary(uiApp, body));
            if (normalized == Messages.RouteSelection)
                return RunOnUiThread((uiApp) => ReportExporter.GetSelectionInfo(uiApp, body));
            if (normalized == Messages.RouteAreaBoundaries)
                return RunOnUiThread((uiApp) => ReportExporter.GetAreaBoundaries(uiApp, body));
            if (normalized == Messages.RouteBoundaryLoops)
                return RunOnUiThread((uiApp) => ReportExporter.GetLevelBoundaryLoops(uiApp, body));
            if (normalized == Messages.RouteSetParameter)
                return RunOnUiThread((uiApp) => ReportExporter.SetParameterOnElements(uiApp, body));
            if (normalized == Messages.RouteCount)
                return RunOnUiThread((uiApp) => ReportExporter.CountElementsByParameter(uiApp, body));
            // Reading the log does not touch the model, so it runs on the listener thread without
            // the UI queue.
            if (normalized == Messages.RouteLog)
                return ReportExporter.ReadLogTail(query);

            return JsonWriter.Begin().Add(Messages.FieldError, Messages.ErrorUnknownRoutePrefix + path).ToString();
        }

        /// <summary>Runs the work on the UI thread and waits with a hard timeout so a busy host can never hang a client.</summary>
        private static string RunOnUiThread(Func<UIApplication, string> work)
        {
            OperationResult outcome = new OperationResult();
            using (ManualResetEventSlim done = new ManualResetEventSlim(false))
            {
                // The callback runs later on the host's thread; it stores the result or the
                // exception in outcome and always signals done.
                _host.Enqueue(uiApp =>
                {
                    try { outcome.Result = work(uiApp); }
                    catch (Exception ex) { outcome.Exception = ex; }
                    finally { done.Set(); }
                });

                // On timeout the client gets an error object; nothing here cancels the queued
                // work.
                if (!done.Wait(UiWaitMilliseconds))
                {
                    return JsonWriter.Begin().Add(Messages.FieldError, Messages.ErrorDispatcherTimedOut).ToString();
                }
            }

            if (outcome.Exception != null)
            {
                return JsonWriter.Begin().Add(Messages.FieldError, outcome.Exception.Message).ToString();
            }
            // A null result from the work becomes an error object, so the reply is always a JSON
            // object.
            return outcome.Result ?? JsonWriter.Begin().Add(Messages.FieldError, Messages.ErrorEmptyResponse).ToString();
        }

        /// <summary>
        /// Shared between the waiting thread and the callback; Set and Wait on the event order the
        /// writes before the reads.
        /// </summary>
        private sealed class OperationResult
        {
            public string Result;
            public Exception Exception;
        }
    }
}
