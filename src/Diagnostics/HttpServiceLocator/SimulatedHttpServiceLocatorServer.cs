/*
 * Runs a small HTTP/1.0 server on a loopback port that keeps service records in memory. It answers
 * plain GET lookups and GET requests whose path starts with publish?, delete?, deletetree? or
 * list?. The constructor binds the first free port from 49215 upward and starts an accept loop on
 * a prioritized task scheduler. Each accepted connection runs as its own task: it parses one
 * request, maps the URL relative to the base address to a method and key, acts on the shared
 * concurrent dictionary, writes one response and closes the connection. Disposal stops the
 * listener, which ends the accept loop, clears every record and releases the scheduler manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NationalInstruments.Core;
using System.Globalization;

namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    internal class SimulatedHttpServiceLocatorServer : Disposable
    {
        /// <summary>
        /// The operation is chosen from the relative URL text before '?'. Unknown (0) is the result
        /// for an unrecognized prefix and leads to a 400 response.
        /// </summary>
        enum MethodType
        {
            Unknown = 0,
            Publish,
            Get,
            Delete,
            DeleteTree,
            List,
        }

        /// <summary>
        /// Maps a service key to the (name, value) pair parsed from a publish request, and is
        /// shared by all connection tasks. For example, a publish with key "svc/a" stores under
        /// "svc/a", and a later plain GET of /svc/a reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<string, string>> _serviceKeyToData = new ConcurrentDictionary<string, KeyValuePair<string, string>>();

        private CancellationToken CancellationToken => _scheduler.CancellationToken;
        /// <summary>
        /// Built from Port on each use, so it throws once the server is disposed. Request URLs are
        /// resolved against it and then made relative to it to get the method and key text.
        /// </summary>
        private Uri BaseUri => new Uri($"http://{IPAddress.Loopback}:{this.Port}");
        private readonly PrioritizedTaskScheduler _scheduler;
        private readonly TcpListener _listener;

        internal SimulatedHttpServiceLocatorServer()
        {
            // Paired with ReleaseManager in DisposeManagedResources. The scheduler's token is
            // passed to every task this class starts and to Readline.
            _scheduler = PrioritizedTaskSchedulerManager.InitializeManager().GetTaskScheduler(AsyncTaskPriorityHelpers.WorkerNormalOrInheritedPriority, ".ctor");
            // The listener must exist before the accept loop starts, because the loop awaits its
            // accepts.
            _listener = StartListener();
            AsyncHelpers.IgnoreAwait(ListenAsync());
        }

        public int Port
        {
            get
            {
                ThrowIfDisposed();
                // Returns the port actually bound, which StartListener found by trying ports in
                // turn.
                return ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
        }
        
        private Task ListenAsync() => Task.Factory.StartNew(() =>
        {
            return ListenCoreAsync();
        }, CancellationToken, TaskCreationOptions.None, _scheduler);

        private async Task ListenCoreAsync()
        {
            while (true)
            {
                try
                {
                    // Each client is handled without being awaited, so one slow connection does
                    // not hold up accepting the next.
                    AsyncHelpers.IgnoreAwait(HandleClientAsync(await this._listener.AcceptTcpClientAsync()));
                }
                catch (Exception e) when (IsListenerStoppedException(e))
                {
                    break; // http listener is stopped so gracefully exit the listener thread
                }
            }
        }

        /// <summary>
        /// Stopping or disposing the listener makes a pending accept fail with one of these types.
        /// Any other exception ends the loop by propagating out of it.
        /// </summary>
        private bool IsListenerStoppedException(Exception e) => e is SocketException || e is ObjectDisposedException || e is InvalidOperationException;

        private Task HandleClientAsync(TcpClient tcpClient) => Task.Factory.StartNew(() =>
         {
            HandleClient(tcpClient);
         }, CancellationToken, TaskCreationOptions.None, _scheduler);

        private void HandleClient(TcpClient tcpClient)
        {
            try
            {
                Stream inputStream = GetInputStream(tcpClient);
                Stream outputStream = GetOutputStream(tcpClient);

                HttpRequest request = GetRequest(inputStream, CancellationToken);
                // Only GET is served; any other method gets no response, and the finally block
                // just closes the connection.
                if (request.Method != "GET")
                {
                    return;
                }

                String relativeRequestString = Uri.UnescapeDataString(this.BaseUri.MakeRelativeUri(request.Url).ToString());
                MethodType requestMethodType = GetRequestType(relativeRequestString);
                string serviceKey = GetServiceKeyFromRequestString(relativeRequestString, requestMethodType);
                HttpResponse response = new HttpResponse();

                switch (requestMethodType)
                {
                    case MethodType.Get:
                        response = HandleGetMethod(request);
                        break;
                    case MethodType.Publish:
                        var serviceLocationInfo = GetDataFromRequestString(relativeRequestString);
                        // Overwrites any earlier record that has the same key.
                        _serviceKeyToData[serviceKey] = serviceLocationInfo;
                        break;
                    case MethodType.Delete:
                        _serviceKeyToData.TryRemove(serviceKey, out _);
                        break;
                    case MethodType.DeleteTree:
                        // Prefix match on the raw text: key "svc" removes "svc/a" and also
                        // "svc2/b".
                        TryRemoveKeysWhere(key => key.StartsWith(serviceKey));
                        break;
                    case MethodType.List:
                        response = HandleListMethod(request);
                        break;
                    default:
                        Log.ReportError(893777432, "GetRequestType should have asserted if an unknown method type is received");
                        // Reached for an unrecognized prefix, which GetRequestType has already
                        // logged; the client gets 400.
                        response.StatusCode = HttpStatusCode.BadRequest;
                        break;
                }

                // Publish, delete and deletetree leave the status at 0, so they report 200 with an
                // empty body.
                if (response.StatusCode == 0)
                {
                    response.StatusCode = HttpStatusCode.OK;
                }

                if (response.EncodedContentBytes == null && response.StatusCode != HttpStatusCode.OK)
                {
                    response.Content = $"{(int)response.StatusCode} {request.Url} <p> {response.StatusCode}";
                }
                
                WriteResponse(outputStream, response);

                outputStream.Flush();
                outputStream.Close();
                inputStream.Close();
            }
            catch (IOException)
            {
            }
            finally
            {
                // Runs on every path, including the non-GET early return and exceptions other than
                // IOException, which still leave this method after the connection is closed.
                tcpClient.Close();
            }
        }

        private void TryRemoveKeysWhere(Func<string, bool> predicate)
        {
            // Iterates over a snapshot of the keys, so nothing is removed from the live key
            // collection while it is being enumerated; keys published after the snapshot are not
            // considered.
            var keys = _serviceKeyToData.Keys.ToList();
            foreach (var key in keys)
            {
                if (predicate(key))
                {
                    _serviceKeyToData.TryRemove(key, out _);
                }
            }
        }

        private HttpResponse HandleListMethod(HttpRequest request)
        {
            String relativeRequestString = Uri.UnescapeDataString(BaseUri.MakeRelativeUri(request.Url).ToString());
            // Drops the "list?" prefix and leaves the key prefix to list, for example "svc/".
            var listKey = relativeRequestString.Substring("list?".Length);

            HttpResponse response = new HttpResponse();

            var specialTypeKeys = new HashSet<string>();
            foreach (var key in this._serviceKeyToData.Keys)
            {
                if (key.StartsWith(listKey))
                {
                    // Example with keys "svc/a" and "svc/b/c" and list key "svc/": the remainders
                    // "a" and "b/c" give "F a" and "D b". A key equal to the list key has no
                    // segments and is skipped.
                    var subKeys = key.Substring(listKey.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (subKeys.Any())
                    {
                        var type = subKeys.Length > 1 ? "D" : "F"; // D for directory, F for file
                        // The set removes repeats, so several keys under "svc/b/" yield a single
                        // "D b".
                        specialTypeKeys.Add(type + " " + subKeys.First());
                    }
                }
            }
            // Entries are joined in the set's enumeration order and followed by a blank line; when
            // nothing matches, the body is just CRLF CRLF.
            response.Content = string.Join("\r\n", specialTypeKeys) + "\r\n\r\n";
            return response;
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            if (response.Content == null)
            {
                response.Content = string.Empty;
            }
            // Keeps an existing Content-Type and falls back to text/html otherwise.
            if (!response.Headers.ContainsKey(HttpHeaderConstants.ContentType))
            {
                response.Headers[HttpHeaderConstants.ContentType] = HttpHeaderConstants.HtmlContentType;
            }
            // Uses the encoded byte count, not the character count: with UTF-8, "é" is one
            // character but two bytes.
            response.Headers[HttpHeaderConstants.ContentLength] = response.EncodedContentBytes.Length.ToString(CultureInfo.InvariantCulture);
            // The status line uses the enum name as the reason phrase, for example "HTTP/1.0 404
            // NotFound".
            Write(stream, $"HTTP/1.0 {(int) response.StatusCode} {response.StatusCode}\r\n");
            Write(stream, string.Join("\r\n", response.Headers.Select(x => x.Key + ": " + x.Value)));
            // Ends the last header line and adds the blank line that separates the headers from
            // the body.
            Write(stream, "\r\n\r\n");
            stream.Write(response.EncodedContentBytes, /*offset*/0, response.EncodedContentBytes.Length);
        }

        /// <summary>
        /// Reads one byte at a time, so bytes above 127 become single Latin-1 chars rather than
        /// decoded UTF-8. CR is dropped and LF ends the line; a stream that ends first throws an
        /// IOException.
        /// </summary>
        private string Readline(Stream stream, CancellationToken token)
        {
            int nextChar;
            string output = string.Empty;
            while (true)
            {
                // Checked before every byte, so cancellation is noticed between bytes but not
                // during a blocking ReadByte.
                token.ThrowIfCancellationRequested();
                nextChar = stream.ReadByte();
                if(nextChar == '\n')
                {
                    break;
                }
                else if(nextChar == '\r')
                {
                    continue;
                }
                else if(nextChar == -1)
                {
                    throw new IOException("connection closed before the end of the http line");
                }
                else
                {
                    output += Convert.ToChar(nextChar);
                    continue;
                }
            }
            return output;
        }

        private static void Write(Stream stream, string text)
        {
            // The status line and headers always go out as UTF-8, while the body uses the
            // response's own Encoding.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private Stream GetOutputStream(TcpClient tcpClient)
        {
            return tcpClient.GetStream();
        }

        private Stream GetInputStream(TcpClient tcpClient)
        {
            return tcpClient.GetStream();
        }

        // GET /index.html HTTP/1.1
        private HttpRequest GetRequest(Stream inputStream, CancellationToken token)
        {
            string line = Readline(inputStream, token);

            // Splits on single spaces, so a request line with extra or missing spaces fails the
            // three-token check. The resulting InvalidOperationException is not caught by
            // HandleClient's IOException handler.
            string[] tokens = line.Split(' ');
            if (tokens.Length != 3)
            {
                throw new InvalidOperationException("invalid http request line");
            }
            // Upper-cased so that "get" is accepted as GET.
            string method = tokens[0].ToUpper(CultureInfo.InvariantCulture);
            string url = tokens[1];
            string protocolVersion = tokens[2];

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // read headers
            while ((line = Readline(inputStream, token)) != null)
            {
                // Readline throws at end of stream instead of returning null, so only the empty
                // line after the headers ends this loop.
                if (0 == line.Length)
                {
                    break;
                }

                int separator = line.IndexOf(':');
                if (-1 == separator)
                {
                    throw new InvalidOperationException("invalid http header line: " + line);
                }
                string name = line.Substring(0, separator);
                int pos = separator + 1;
                // Only leading spaces after the colon are removed: "Content-Length:  12" yields
                // "12".
                while ((pos < line.Length) && (' ' == line[pos]))
                {
                    pos++; // strip any spaces
                }

                string value = line.Substring(pos, line.Length - pos);
                // A repeated header name makes Add throw ArgumentException, which fails the
                // request.
                headers.Add(name, value);
            }

            string content = null;
            // The lookup is exact and case-sensitive, so a lower-case "content-length" header
            // means no body is read.
            if (headers.ContainsKey(HttpHeaderConstants.ContentLength))
            {
                // Non-numeric text makes Convert.ToInt32 throw FormatException.
                int totalBytes = Convert.ToInt32(headers[HttpHeaderConstants.ContentLength], CultureInfo.InvariantCulture);
                if (totalBytes < 0)
                {
                    throw new InvalidOperationException("invalid http content length: " + totalBytes.ToString(CultureInfo.InvariantCulture));
                }
                int bytesLeft = totalBytes;
                byte[] bytes = new byte[totalBytes];
                while (bytesLeft > 0)
                {
                    // Fills the next free offset with at most 1024 bytes per call, so 2500 bytes
                    // take at least three reads (1024, 1024, 452). A read returning 0 or less
                    // means the peer closed early.
                    int n = inputStream.Read(bytes, totalBytes - bytesLeft, bytesLeft > 1024 ? 1024 : bytesLeft);
                    if (n <= 0)
                    {
                        throw new IOException("connection closed before the http content was received");
                    }
                    bytesLeft -= n;
                }
                content = System.Text.Encoding.UTF8.GetString(bytes);
            }

            // The raw target is unescaped here, and again in the handlers before matching, and is
            // resolved against the loopback base address.
            var requestUri = new Uri(BaseUri, Uri.UnescapeDataString(url));
            return new HttpRequest(method, requestUri, headers, content);
        }

        private static TcpListener StartListener()
        {
            // Tries every loopback port from 49215 to 65535; a SocketException, such as for a port
            // already in use, moves on to the next.
            for (var port = 49215; port <= IPEndPoint.MaxPort; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    return listener;
                }
                catch (SocketException)
                {
                    continue;
                }
            }
            Log.ReportError(1896860826, $"{nameof(SimulatedHttpServiceLocatorPortProvider)} cannot listen to any port between 49215 and {IPEndPoint.MaxPort}");
            // Logs and returns null when no port in the range could be bound.
            return null;
        }

        protected override void DisposeManagedResources()
        {
            // Stopping the listener first makes the pending accept fail, which ends the accept
            // loop; it also clears all records.
            StopListener();
            PrioritizedTaskSchedulerManager.ReleaseManager();
            base.DisposeManagedResources();
        }

        private void StopListener()
        {
            // The null check covers a server that found no port.
            _listener?.Stop();
            this._serviceKeyToData.Clear();
        }
        
        private HttpResponse HandleGetMethod(HttpRequest request)
        {
            String relativeRequestString = Uri.UnescapeDataString(this.BaseUri.MakeRelativeUri(request.Url).ToString());
            KeyValuePair<string, string> serviceLocationInfo;

            HttpResponse response = new HttpResponse();
            // Exact match on the whole relative text, for example "svc/a".
            if (this._serviceKeyToData.TryGetValue(relativeRequestString, out serviceLocationInfo))
            {
                response.StatusCode = HttpStatusCode.OK;
                // Service key is supposed to be sent back with an = sign between the key and value 
                // A bit of a kludgy way to construct the key/value pair string, but better than a JSON string for simplicity right now
                if (serviceLocationInfo.Key != null)
                {
                    // A pair with a null name, which a publish without a name=value part stores,
                    // gives 200 and no body.
                    response.Content = serviceLocationInfo.Key + "=" + serviceLocationInfo.Value;
                }
            }
            else
            {
               // HandleClient then adds the 404 text body.
               response.StatusCode = HttpStatusCode.NotFound;
            }

            return response;
        }

        private KeyValuePair<string, string> GetDataFromRequestString(string requestString)
        {
            KeyValuePair<string, string> serviceLocationInfo = new KeyValuePair<string, string>();

            // Needs CRLF CRLF followed by a word-character name, '=' and a value. '.' does not
            // match LF, so the value runs to the end of that line.
            var regex = new Regex("\\r\\n\\r\\n(\\w+)=(.*)");
            Match match = regex.Match(requestString);
            if (match.Success)
            {
                var serviceKey = match.Groups[1].Value;
                var addrAndPort = match.Groups[2].Value;
                serviceLocationInfo = new KeyValuePair<string, string>(serviceKey, addrAndPort);
            }

            // Without a match, the default pair with both parts null is returned.
            return serviceLocationInfo;
        }

        private MethodType GetRequestType(string relativeRequestString)
        {
            MethodType methodType = MethodType.Unknown;
            // Only the text before the first '?' picks the method, compared case-sensitively:
            // "list?svc/" is List, "List?svc/" is Unknown, and "svc/a", which has no '?', is Get.
            var methodStrings = relativeRequestString.Split('?');
            // No '?' means no query params and implies a Get request
            if (methodStrings.Length == 1)
            {
                methodType = MethodType.Get;
            }
            else
            {
                switch (methodStrings[0])
                {
                    case "publish":
                        methodType = MethodType.Publish;
                        break;
                    case "delete":
                        methodType = MethodType.Delete;
                        break;
                    case "deletetree":
                        methodType = MethodType.DeleteTree;
                        break;
                    case "list":
                        methodType = MethodType.List;
                        break;
                    default:
                        Log.ReportError(2249859835,
                            $"SimulatedHttpServiceLocatorPortProvider received unknown method type {methodStrings[0]}");
                        // Unknown is returned, and HandleClient answers it with 400.
                        break;
                }
            }

            return methodType;
        }

        private string GetServiceKeyFromRequestString(string requestString, MethodType methodType)
        {
            string serviceKey = string.Empty;
            switch (methodType)
            {
                case MethodType.Get:
                    // Service URL is passed up verbatim after the http:// piece
                    serviceKey = requestString;
                    break;
                case MethodType.Publish:
                {
                    // Takes the text after the first '?' up to the first '=': "publish?svc/a=x"
                    // gives "svc/a".
                    serviceKey = requestString.Split('?')[1].Split('=')[0];
                        break;
                }
                case MethodType.Delete:
                case MethodType.DeleteTree:
                case MethodType.List:
                    // Takes the text after the first '?': "delete?svc/a" gives "svc/a".
                    serviceKey = requestString.Split('?')[1];
                    break;
            }

            // Unknown leaves the key empty.
            return serviceKey;
        }
    }
}
