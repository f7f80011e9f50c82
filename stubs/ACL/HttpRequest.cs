// Stands in for the maker's ACL.Net.HttpRequest: what a gateway reads of an incoming request.
using System.IO;
using System.Net;

namespace ACL.Net
{
    public class HttpRequest
    {
        public string ContentText;
        public string RemoteIP;
        public string RealIP;

        public HttpRequest(HttpListenerRequest request)
        {
            ContentText = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
            RemoteIP = request.RemoteEndPoint.Address.ToString();
            RealIP = request.Headers["X-Real-IP"];
        }
    }
}
