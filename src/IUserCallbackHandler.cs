namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// Supplied by the consumer: asks the user a question on behalf of a tool.
/// </summary>
public interface IUserCallbackHandler
{
    Task<UserQuestionResult> AskUserAsync(UserQuestionRequest request, CancellationToken cancellationToken);
}

public sealed class UserQuestionRequest
{
    public string? Header { get; init; }
    public string Question { get; init; } = string.Empty;
    public List<string> Choices { get; init; } = new();
    public bool AllowMultipleSelection { get; init; }
    public string? PromptText { get; init; }
}

public sealed class UserQuestionResult
{
    public bool WasCancelled { get; init; }
    public string? Response { get; init; }
    public List<string> SelectedChoices { get; init; } = new();
}
