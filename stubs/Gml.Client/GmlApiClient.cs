// Stand-in for the Gml.Client backend client library, which can't be had here: the HTTP client for the backend.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Gml.Client.Helpers;
using Gml.Dto.Launcher;
using Gml.Dto.Messages;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Dto.User;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gml.Client;

public enum AuthStatus { Success, InvalidCredentials, TwoFactorRequired, InvalidTwoFactorCode, Banned }

public sealed class AuthResult
{
    public AuthStatus Status { get; set; }
    public string Message { get; set; } = "";
    public UserAuthReadDto? User { get; set; }
    public BanInfoReadDto? Ban { get; set; }
}

public sealed class GmlApiException(HttpStatusCode statusCode, string message, BanInfoReadDto? ban = null) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public BanInfoReadDto? Ban { get; } = ban;
}

public sealed class GmlApiClient : IDisposable
{
    private readonly HttpClient _http;

    public GmlApiClient(string host, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(host.TrimEnd('/') + "/");
    }

    public async Task<AuthResult> SignInAsync(string login, string password, string? twoFactorCode, CancellationToken ct = default)
    {
        var body = JsonConvert.SerializeObject(new { login, password, twoFactorCode });
        using var response = await _http.PostAsync("api/v1/users/signin", new StringContent(body, Encoding.UTF8, "application/json"), ct);
        var answer = await ParseAsync(response, ct);
        if (answer is null || !Enum.TryParse<AuthStatus>(answer.Status, out var status))
            throw new GmlApiException(response.StatusCode, answer?.Message ?? response.ReasonPhrase ?? "");
        return new AuthResult
        {
            Status = status,
            Message = answer.Message,
            User = status == AuthStatus.Success ? answer.Data?.ToObject<UserAuthReadDto>() : null,
            Ban = status == AuthStatus.Banned ? answer.Data?.ToObject<BanInfoReadDto>() : null
        };
    }

    public Task<List<ProfileReadDto>> GetProfilesAsync(string accessToken, CancellationToken ct = default) =>
        GetAsync<List<ProfileReadDto>>("api/v1/profiles", accessToken, ct);

    public Task<ProfileReadInfoDto> GetProfileInfoAsync(string profileName, string accessToken, CancellationToken ct = default) =>
        GetAsync<ProfileReadInfoDto>($"api/v1/profiles/{Uri.EscapeDataString(profileName)}/info", accessToken, ct);

    public Task<List<ModReadDto>> GetOptionalModsAsync(string profileName, string accessToken, CancellationToken ct = default) =>
        GetAsync<List<ModReadDto>>($"api/v1/profiles/{Uri.EscapeDataString(profileName)}/mods/optional", accessToken, ct);

    public Task<List<ModsDetailsInfoDto>> GetModsDetailsAsync(string profileName, string accessToken, CancellationToken ct = default) =>
        GetAsync<List<ModsDetailsInfoDto>>($"api/v1/profiles/{Uri.EscapeDataString(profileName)}/mods/details", accessToken, ct);

    public Task DownloadFileAsync(ProfileFileReadDto file, string destination, string accessToken, CancellationToken ct = default) =>
        DownloadAsync(Request($"api/v1/file/{file.Hash}", accessToken), destination, file.Hash, null, ct);

    public async Task<LauncherVersionReadDto?> GetLauncherVersionAsync(string osName, string architecture, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(LauncherPath(osName, architecture), ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadAsync<LauncherVersionReadDto>(response, ct);
    }

    public Task DownloadLauncherAsync(LauncherVersionReadDto version, string destination, IProgress<double>? progress, CancellationToken ct = default) =>
        DownloadAsync(Request(LauncherPath(version.Os, version.Architecture) + "/download", null), destination, version.Hash, progress, ct);

    public void Dispose() => _http.Dispose();

    private static string LauncherPath(string os, string architecture) =>
        $"api/v1/launcher/{Uri.EscapeDataString(os)}/{Uri.EscapeDataString(architecture)}";

    private static HttpRequestMessage Request(string path, string? accessToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    private async Task<T> GetAsync<T>(string path, string accessToken, CancellationToken ct)
    {
        using var request = Request(path, accessToken);
        using var response = await _http.SendAsync(request, ct);
        return await ReadAsync<T>(response, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureSuccessAsync(response, ct);
        var answer = JsonConvert.DeserializeObject<ResponseMessage<T>>(await response.Content.ReadAsStringAsync(ct));
        return answer is { Data: not null } ? answer.Data : throw new GmlApiException(response.StatusCode, "Пустой ответ сервера");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var answer = await ParseAsync(response, ct);
        var ban = response.StatusCode == HttpStatusCode.Forbidden && answer?.Status == nameof(AuthStatus.Banned)
            ? answer.Data?.ToObject<BanInfoReadDto>()
            : null;
        throw new GmlApiException(response.StatusCode, answer?.Message ?? response.ReasonPhrase ?? "", ban);
    }

    private static async Task<ResponseMessage<JToken>?> ParseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return JsonConvert.DeserializeObject<ResponseMessage<JToken>>(await response.Content.ReadAsStringAsync(ct)); }
        catch (JsonException) { return null; }
    }

    private async Task DownloadAsync(HttpRequestMessage request, string destination, string sha1, IProgress<double>? progress, CancellationToken ct)
    {
        using (request)
        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            await EnsureSuccessAsync(response, ct);
            destination = Path.GetFullPath(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var partial = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                var length = response.Content.Headers.ContentLength ?? 0;
                progress?.Report(0);
                await using (var source = await response.Content.ReadAsStreamAsync(ct))
                await using (var target = File.Create(partial))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        if (length > 0) progress?.Report(Math.Min(100, done * 100.0 / length));
                    }
                }
                if (!string.Equals(SystemHelper.ComputeSha1(partial), sha1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"SHA-1 mismatch for {Path.GetFileName(destination)}");
                File.Move(partial, destination, overwrite: true);
                progress?.Report(100);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
    }
}
