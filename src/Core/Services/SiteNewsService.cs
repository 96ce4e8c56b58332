/*
 * Downloads a JSON array of posts and keeps only those with a title and an HTTPS link under /news/
 * on one fixed host. It returns the most recently published of those, or null when none qualify or
 * the root is not an array. Network and status errors propagate to the caller.
 */
using System.Net.Http;
using System.Text.Json;
using Gml.Launcher.ViewModels;
using Splat;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Fetches game-focused elrarel.ru posts and picks the newest one.
/// </summary>
internal static class SiteNewsService
{
    private static readonly HttpClient Client = new()
    {
        // A slow public site must not hold the main screen half-finished.
        Timeout = TimeSpan.FromSeconds(6)
    };

    internal sealed record Article(string Title, string Description, string Url, DateTime? Date);

    public static async Task<Article?> LatestAsync()
    {
        using var response = await Client.GetAsync("https://elrarel.ru/api/posts").ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return null;

        // Validate boundary data instead of trusting the host; unexpected URLs must never reach the shell.
        return document.RootElement.EnumerateArray()
            .Select(post =>
            {
                var title = Read(post, "title");
                var description = Read(post, "description");
                var url = Read(post, "url");
                // A missing or unparsable date becomes null, and descending order puts null dates
                // after every dated post.
                var date = DateTimeOffset.TryParse(Read(post, "published_at"), out var published)
                    ? published.UtcDateTime
                    : (DateTime?)null;
                // The exact host comparison also rejects subdomains.
                if (string.IsNullOrWhiteSpace(title)
                    || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttps
                    || uri.Host != "elrarel.ru"
                    || !uri.AbsolutePath.StartsWith("/news/"))
                    return null;
                // The url string from the post is kept as given, not the parsed Uri.
                return new Article(title, description, url, date);
            })
            .Where(article => article is not null)
            .OrderByDescending(article => article!.Date)
            .FirstOrDefault();
    }

    /// <summary>
    /// Yields an empty string for a missing or non-string property, so the checks above never
    /// receive null.
    /// </summary>
    private static string Read(JsonElement post, string name) =>
        post.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
