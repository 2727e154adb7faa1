namespace Galvaza.Shared.Notebook.Models;

/// <summary>
/// Sent as the body of both register and login.
/// </summary>
public sealed record LoginRequest(string Username, string Password);

public sealed record AuthResponse(string Token, DateTime ExpiresAt);

/// <summary>The account <see cref="NotebookClient.EnsureUserRegisteredAndAuthenticatedAsync"/> made ready.</summary>
public sealed record NotebookCredentials(string Username, string Password, string Token, bool IsNewRegistration);

public sealed record NoteGroup(Guid Id, string Name, string? Description);

public sealed record CreateGroupRequest(string Name, string? Description);

public sealed record Note(Guid Id, Guid GroupId, string Title, string? Description, bool IsMarkdown, DateTime CreatedAt, DateTime UpdatedAt);

public sealed class CreateNoteRequest
{
    public Guid GroupId { get; init; }
    /// <summary>
    /// Starts empty rather than null, so an unset title is sent as an empty string.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsMarkdown { get; init; }
}

/// <summary>An empty <see cref="GroupId"/> keeps the note in its group.</summary>
public sealed class UpdateNoteRequest
{
    public Guid GroupId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Every field is sent on update, so an unset Description goes as null.
    /// </summary>
    public bool IsMarkdown { get; init; }
}
