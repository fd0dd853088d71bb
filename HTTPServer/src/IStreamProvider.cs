/*
 * Supplies the response body stream for a request identifier.
 */
using System.IO;

namespace HTTPServer
{
    public interface IStreamProvider
    {
        Stream GetStream(HttpProcessor processor, string identifier);
    }
}
