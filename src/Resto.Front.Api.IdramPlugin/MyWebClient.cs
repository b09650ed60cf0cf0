/*
 * WebClient preset for JSON: each instance adds a JSON Content-Type header and UTF-8 encoding.
 */
using System.Net;
using System.Text;

namespace Resto.Front.Api.IdramPlugin
{
    public class MyWebClient : WebClient
    {
        public MyWebClient()
        {
            Headers.Add("Content-Type", "application/json");
            Encoding = Encoding.UTF8;
        }
    }
}
