using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Galvaza.Shared.Notebook.Models;

namespace Galvaza.Shared.Notebook;

/// <summary>
/// Client for the Notebook web API: accounts, note groups and notes, authenticated with a Bearer token.
/// Failed requests throw an <see cref="HttpRequestException"/> that carries the status.
/// </summary>
public sealed class NotebookClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Set by register, login or SetToken, and sent on every later request while not null.
    /// </summary>
    private string? _token;

    public NotebookClient(string baseUrl, HttpClient? httpClient)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _http = httpClient ?? new HttpClient();
    }

    public string BaseUrl { get; }

    public void SetToken(string token) => _token = token;

    public Task<AuthResponse> RegisterAsync(string username, string password, CancellationToken cancellationToken = default)
        => AuthenticateAsync("api/auth/register", username, password, cancellationToken);

    public Task<AuthResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
        => AuthenticateAsync("api/auth/login", username, password, cancellationToken);

    /// <summary>
    /// Registers the user (with a generated password when none is given); when the user already exists, logs in instead.
    /// </summary>
    public async Task<NotebookCredentials> EnsureUserRegisteredAndAuthenticatedAsync(string username, string? password, CancellationToken cancellationToken = default)
    {
        // 18 random bytes give a 24-character Base64 password with no padding.
        string newPassword = string.IsNullOrEmpty(password) ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)) : password;
        // A Conflict is taken to mean the user already exists. Only with a caller-given password
        // does it fall back to login. With a generated password the Conflict propagates, as an
        // existing account would have another password.
        try
        {
            AuthResponse registered = await RegisterAsync(username, newPassword, cancellationToken);
            // The generated password is returned here and is not kept anywhere else.
            return new NotebookCredentials(username, newPassword, registered.Token, true);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict && !string.IsNullOrEmpty(password))
        {
            // Login also replaces the stored token.
            AuthResponse loggedIn = await LoginAsync(username, password, cancellationToken);
            return new NotebookCredentials(username, password, loggedIn.Token, false);
        }
    }

    public async Task<List<NoteGroup>> GetGroupsAsync(CancellationToken cancellationToken = default)
        => (await SendAsync<List<NoteGroup>>(HttpMethod.Get, "api/groups", null, cancellationToken))!;

    public async Task<NoteGroup> CreateGroupAsync(string name, string? description, CancellationToken cancellationToken = default)
        => (await SendAsync<NoteGroup>(HttpMethod.Post, "api/groups", new CreateGroupRequest(name, description), cancellationToken))!;

    /// <summary>Returns the group with this name, creating it when there is none.</summary>
    public async Task<NoteGroup> EnsureGroupExistsAsync(string name, string? description, CancellationToken cancellationToken = default)
    {
        List<NoteGroup> groups = await GetGroupsAsync(cancellationToken);
        // Names match case-insensitively. When several groups match, the first in the server's
        // order is returned.
        return groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? await CreateGroupAsync(name, description, cancellationToken);
    }

    public async Task<List<Note>> GetNotesAsync(Guid? groupId, CancellationToken cancellationToken = default)
        => (await SendAsync<List<Note>>(HttpMethod.Get, groupId.HasValue ? $"api/notes?groupId={groupId}" : "api/notes", null, cancellationToken))!;

    /// <summary>Returns the note, or null when there is no such note.</summary>
    public Task<Note?> GetNoteAsync(Guid id, CancellationToken cancellationToken = default)
        => SendAsync<Note>(HttpMethod.Get, $"api/notes/{id}", null, cancellationToken, notFoundIsNull: true);

    public async Task<Note> CreateNoteAsync(CreateNoteRequest request, CancellationToken cancellationToken = default)
        => (await SendAsync<Note>(HttpMethod.Post, "api/notes", request, cancellationToken))!;

    public async Task<Note> UpdateNoteAsync(Guid id, UpdateNoteRequest request, CancellationToken cancellationToken = default)
        => (await SendAsync<Note>(HttpMethod.Put, $"api/notes/{id}", request, cancellationToken))!;

    /// <summary>Deletes the note; false when there is no such note.</summary>
    public async Task<bool> DeleteNoteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendRawAsync(HttpMethod.Delete, $"api/notes/{id}", null, cancellationToken);
        // 404 is checked before EnsureSuccessAsync so that it yields false instead of an
        // exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return false;
        await EnsureSuccessAsync(response, cancellationToken);
        return true;
    }

    private async Task<AuthResponse> AuthenticateAsync(string path, string username, string password, CancellationToken cancellationToken)
    {
        AuthResponse auth = (await SendAsync<AuthResponse>(HttpMethod.Post, path, new LoginRequest(username, password), cancellationToken))!;
        // Every later request carries this token. Each register or login replaces the previous
        // one.
        _token = auth.Token;
        return auth;
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool notFoundIsNull = false)
        where T : class
    {
        using HttpResponseMessage response = await SendRawAsync(method, path, body, cancellationToken);
        if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken);
        // ReadFromJsonAsync uses the web defaults, so camelCase property names bind.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // The request is disposed here. The response is returned undisposed, and callers own it.
        using var request = new HttpRequestMessage(method, $"{BaseUrl}/{path}");
        if (_token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType());
        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        string detail = await response.Content.ReadAsStringAsync(cancellationToken);
        // The status code goes on the exception so callers can filter on it, as the Conflict
        // handler does. Trim drops the trailing space when the body is empty.
        throw new HttpRequestException($"Notebook API returned {(int)response.StatusCode} ({response.StatusCode}). {detail}".Trim(), null, response.StatusCode);
    }
}
