// Stands in for the maker's ACL.Net.HttpResponse: the text a gateway answers a request with.
namespace ACL.Net
{
    public class HttpResponse
    {
        public string Text;

        public HttpResponse(string text)
        {
            Text = text;
        }
    }
}
