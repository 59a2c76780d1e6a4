/*
 * Header names and the HTML content type the simulated locator server reads from requests and
 * writes into responses.
 */
#pragma warning disable 1591
namespace NationalInstruments.Diagnostics.HttpServiceLocator
{
    static internal class HttpHeaderConstants
    {
        public const string ContentLength = "Content-Length";
        public const string ContentType = "Content-Type";
        public const string HtmlContentType = "text/html";
    }
}
