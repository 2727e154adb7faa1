namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// Argument reading and user prompting shared by the tools that take connection details.
/// </summary>
internal static class ToolInput
{
    public static string? GetString(Dictionary<string, object?> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out object? obj) || obj == null || string.IsNullOrWhiteSpace(obj.ToString()))
            return null;
        return obj.ToString()!.Trim();
    }

    /// <summary>Asks the user through the handler for a selected choice or a typed answer; no handler or a cancelled question give an empty string.</summary>
    public static async Task<string> PromptAsync(this IUserCallbackHandler? handler, string header, string question, CancellationToken cancellationToken, params string[] choices)
    {
        if (handler == null)
            return string.Empty;

        UserQuestionResult result = await handler.AskUserAsync(new UserQuestionRequest
        {
            Header = header,
            Question = question,
            Choices = choices.ToList(),
            PromptText = header
        }, cancellationToken);
        if (result.WasCancelled)
            return string.Empty;
        return (result.SelectedChoices.FirstOrDefault() ?? result.Response)?.Trim() ?? string.Empty;
    }
}
