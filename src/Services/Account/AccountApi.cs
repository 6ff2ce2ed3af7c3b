/*
 * Sends every account-server call through SendAsync, which joins the base address with the path,
 * adds the session as a bearer token when one is set and sends the body as JSON (GetAsync sends
 * none, PostAsync at least {}). Every failure leaves as ApiException with a message for the user:
 * network errors and timeouts carry no status, while a server answer that is not a 2xx JSON object
 * carries its status code and the server's "error" text when there is one.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Belvozo.Services.Account;

/// <summary>A failed call, with a message fit for the user.</summary>
public sealed class ApiException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
}

/// <summary>The JSON API of the account, billing and update server.</summary>
public sealed class AccountApi(string baseUrl)
{
    /// <summary>
    /// Shared by all instances so connections are reused; a timeout arrives as
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Trimmed so a base ending in "/" plus a path such as "/v1/account" gives one slash, not two.
    /// </summary>
    private readonly string _base = baseUrl.TrimEnd('/');

    /// <summary>The session, sent as a bearer token.</summary>
    public string? Token { get; set; }

    public Task<JsonObject> GetAsync(string path) => SendAsync(HttpMethod.Get, path, null);

    public Task<JsonObject> PostAsync(string path, JsonObject? body = null) =>
        SendAsync(HttpMethod.Post, path, body ?? new JsonObject());

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body)
    {
        using var req = new HttpRequestMessage(method, _base + path);
        if (Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage res;
        try { res = await Http.SendAsync(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException("Can't reach the NetConnector server. Check your internet connection and try again.");
        }
        using (res)
        {
            JsonObject? json = null;
            try { json = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
            if (res.IsSuccessStatusCode && json is not null) return json;
            var message = json?["error"]?.GetValue<string>();
            throw new ApiException(message ?? $"The NetConnector server answered {(int)res.StatusCode}. Try again later.", res.StatusCode);
        }
    }
}
