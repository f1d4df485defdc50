/*
 * Adds a success check for HTTP responses whose failure exception carries the response body text
 * as well as status and reason.
 */
namespace seltevan.Extensions
{
    using System.Net.Http;
    using System.Threading.Tasks;

    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Like EnsureSuccessStatusCode, but the exception also carries the body the server sent.
        /// </summary>
        public static async Task EnsureSuccessStatusCodeAndReadBody(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
            // For example, status 404 with reason Not Found and body oops gives a message ending
            // in 404 (Not Found). oops
            throw new HttpRequestException(string.Format("Response status code does not indicate success: {0} ({1}). {2}",
                (int)response.StatusCode, response.ReasonPhrase, body));
        }
    }
}
