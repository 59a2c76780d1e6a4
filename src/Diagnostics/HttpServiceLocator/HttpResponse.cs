/*
 * Mutable response that the server fills in. StatusCode stays 0 until it is set, Headers starts
 * empty, and Content is text that Encoding, UTF-8 by default, turns into the bytes written to the
 * client.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Security.Permissions;
using System.Text;


#pragma warning disable 1591
namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    [DebuggerDisplay("{DebuggerDisplayString}")]
    internal class HttpResponse
    {
        public HttpResponse()
        {
            Headers = new Dictionary<string, string>();
            Encoding = System.Text.Encoding.UTF8;
        }

        public HttpStatusCode StatusCode
        {
            get; set;
        }
        
        public byte[] EncodedContentBytes
        {
            get
            {
                // Encodes again on every read, so the bytes follow later changes to Content or
                // Encoding; null Content gives null, which the server treats as no body.
                if (Content == null)
                {
                    return null;
                }
                return Encoding.GetBytes(Content);
            }
        }

        public Dictionary<string, string> Headers
        {
            get;
        }

        public string Content
        {
            get; set;
        }

        public System.Text.Encoding Encoding
        {
            get; set;
        }
        /// <summary>
        /// Shows, for example, "HTTP status 404 NotFound".
        /// </summary>
        private string DebuggerDisplayString => $"HTTP status {(int) StatusCode} {StatusCode}";
    }
}
