/*
 * Fetches per-profile server status from the host with a bearer token and a five-second timeout. A
 * 404 marks the endpoint unsupported for this instance, after which ReadAsync returns null without
 * sending a request. Any other failure status throws.
 */
using System.Net.Http.Headers;
using Gml.Dto.Messages;
using Gml.Dto.Servers;
using Newtonsoft.Json;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps presence best-effort without making host unavailability part of the main menu flow.
/// </summary>
public sealed class ServerStatusService : IDisposable
{
    private readonly HttpClient _client;
    /// <summary>
    /// Never cleared once set, so a host without the endpoint is asked only once per instance.
    /// </summary>
    private bool _unsupported;

    public ServerStatusService(Uri host, HttpMessageHandler? handler = null)
    {
        _client = handler is null ? new HttpClient() : new HttpClient(handler);
        _client.BaseAddress = host;
        _client.Timeout = TimeSpan.FromSeconds(5);
    }

    public async Task<Dictionary<string, List<ServerReadDto>>?> ReadAsync(string accessToken, CancellationToken token)
    {
        if (_unsupported) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/profiles/server-status");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _client.SendAsync(request, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _unsupported = true;
            return null;
        }
        response.EnsureSuccessStatusCode();
        // Returns the envelope's Data, or null when the body deserializes to null.
        return JsonConvert.DeserializeObject<ResponseMessage<Dictionary<string, List<ServerReadDto>>>>(await response.Content.ReadAsStringAsync())?.Data;
    }

    public void Dispose() => _client.Dispose();
}
