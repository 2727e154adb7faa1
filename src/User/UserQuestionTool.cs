/*
 * Lets an AI tool caller put a question to the user. It reads loosely typed arguments, gathers the
 * question, choices, selection flag and prompt text into one request, and passes that request to
 * the application's callback handler. The handler's answer is returned serialized as JSON with the
 * shared settings. A missing handler, a missing question or an exception from the handler comes
 * back as a string starting with "Error" rather than being thrown.
 */
using Galvaza.Shared.AI.Json;
using Galvaza.Shared.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools.User;

/// <summary>
/// Tool that prompts the user asynchronously for input or multiple-choice selection.
/// </summary>
public sealed class UserQuestionTool : IAiTool
{
    /// <summary>
    /// When null, every execution stops at the first check in ExecuteAsync and returns an error
    /// message.
    /// </summary>
    private readonly IUserCallbackHandler? _handler;

    public UserQuestionTool(IUserCallbackHandler? handler = null)
    {
        _handler = handler;
    }

    public string Name => "ask_user";

    public string Description => "Asks the user a question with optional choices (single or multiple selection) and an optional feedback prompt.";

    /// <summary>Tool group this tool belongs to.</summary>
    public string Group => "User";

    /// <summary>
    /// A fresh schema object is built on each read, and only "question" is listed as required.
    /// </summary>
    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["question"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "The question to ask the user."
            },
            ["choices"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = "Optional list of choices for the user to select from."
            },
            ["allowMultipleSelection"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Set to true if user can select multiple choices."
            },
            ["promptText"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Optional input prompt text asking for additional feedback."
            }
        },
        ["required"] = new JsonArray { "question" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // This is checked before the arguments, so a missing handler is reported even when the
        // question is also absent.
        if (_handler == null)
        {
            return "Error: User callback handler (IUserCallbackHandler) is not registered by the application.";
        }

        // The question must arrive as a non-blank string. A value of any other type is rejected
        // the same way as a missing one.
        if (!arguments.TryGetValue("question", out var qVal) || qVal is not string question || string.IsNullOrWhiteSpace(question))
        {
            return "Error: Missing required argument 'question'.";
        }

        // Choices are read from either a JsonArray or any enumerable of objects. Other shapes,
        // such as a single string, leave the list empty, and null items are skipped.
        var choices = new List<string>();
        if (arguments.TryGetValue("choices", out var cVal))
        {
            if (cVal is JsonArray jsonArray)
            {
                foreach (var item in jsonArray)
                {
                    if (item != null) choices.Add(item.ToString());
                }
            }
            else if (cVal is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null) choices.Add(item.ToString()!);
                }
            }
        }

        // A real bool works because its text, such as "True", parses case-insensitively. A
        // missing, null or unparseable value gives false.
        bool allowMultipleSelection = arguments.TryGetValue("allowMultipleSelection", out var aVal) && aVal != null &&
                                      bool.TryParse(aVal.ToString(), out var parsedA) && parsedA;
                                      
        // Any non-null value is kept in its text form, so an empty string passes through as empty
        // rather than null.
        string? promptText = arguments.TryGetValue("promptText", out var pVal) && pVal != null ? pVal.ToString() : null;

        var request = new UserQuestionRequest
        {
            Question = question,
            Choices = choices,
            AllowMultipleSelection = allowMultipleSelection,
            PromptText = promptText
        };

        try
        {
            var response = await _handler.AskUserAsync(request, cancellationToken);
            return response.SaveAsJson(JSonHelper.Settings);
        }
        catch (Exception ex)
        {
            // Only the exception message is returned, so the caller still receives a plain string
            // in the error case.
            return $"Error asking user: {ex.Message}";
        }
    }
}
