/*
 * Adds a PATCH request to HttpClient by building a request with an explicit PATCH method and
 * sending the given body.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace DradaNix;

public static class HttpClientExtensions
{
    public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent body)
    {
        var request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = body };
        return await client.SendAsync(request);
    }
}
