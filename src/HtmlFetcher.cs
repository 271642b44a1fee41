/*
 * Fetches a page as a string with a ten-second timeout, sending the nightly channel's credentials
 * as a basic authorization header; a non-success status, a timeout or any exception yields an
 * empty string.
 */
using System.Net.Http.Headers;
using System.Text;

namespace QuaviRa.Launcher;

public class HtmlFetcher
{
    public static async Task<string> FetchHtmlAsync(string url)
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            var auth = Encoding.ASCII.GetBytes(Configuration.GetCredentials(DeployChannel.Nightly).UserName + ":" + Configuration.GetCredentials(DeployChannel.Nightly).Password);
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(auth));

            var response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            // ignored
        }

        return string.Empty;
    }
}
