// Stand-in for the Hangfire dashboard basic-authentication filter package (no registry here
// serves it): lets a request through only with the configured HTTP basic credentials.
using System.Text;
using Hangfire.Dashboard;

namespace HangfireBasicAuthenticationFilter;

public class HangfireCustomBasicAuthenticationFilter : IDashboardAuthorizationFilter
{
    public string? User { get; set; }
    public string? Pass { get; set; }

    public bool Authorize(DashboardContext context)
    {
        var http = context.GetHttpContext();
        var header = http.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
                var colon = pair.IndexOf(':');
                if (colon > 0 && pair[..colon] == User && pair[(colon + 1)..] == Pass) return true;
            }
            catch (FormatException) { }
        }
        http.Response.Headers.WWWAuthenticate = "Basic realm=\"Hangfire Dashboard\"";
        return false;
    }
}
