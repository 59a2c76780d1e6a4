/*
 * Holds one parsed HTTP request: its method, absolute URL, header dictionary and UTF-8 decoded
 * body, as the simulated server's GetRequest builds it. The server reads its Method and Url. In
 * the debugger it shows as HTTP/1.0 request text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;
using System.Globalization;


#pragma warning disable 1591
namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    [DebuggerDisplay("{DebuggerDisplayString}")]
    internal class HttpRequest
    {
        public HttpRequest(string method, Uri url, IDictionary<string, string> headers, string content)
        {
            this.Method = method;
            this.Url = url;
            this.Headers = headers;
            this.Content = content;
        }

        public string Method
        {
            get;
        }

        public Uri Url
        {
            get;
        }

        public string Content
        {
            get;
        }

        public IDictionary<string, string> Headers
        {
            get;
        }

        private string DebuggerDisplayString
        {
            get
            {
                // Viewing the object in the debugger adds a Content-Length header to the Headers
                // dictionary itself when the body is not blank and has none; that dictionary is
                // the instance passed to the constructor.
                if (!string.IsNullOrWhiteSpace(this.Content) && !this.Headers.ContainsKey(HttpHeaderConstants.ContentLength))
                {
                    this.Headers.Add(
                        HttpHeaderConstants.ContentLength,
                        this.Content.Length.ToString(CultureInfo.InvariantCulture));
                }
                string headersJoined = string.Join("\r\n", this.Headers.Select(x => x.Key + ": " + x.Value));
                return $"{this.Method} {this.Url} HTTP/1.0\r\n{headersJoined}\r\n\r\n{this.Content}";
            }
        }
    }
}
