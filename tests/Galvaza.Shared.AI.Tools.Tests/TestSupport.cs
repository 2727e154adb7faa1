using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Galvaza.Shared.AI.Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvaza.Shared.AI.Tools.Tests;

internal static class TestSupport
{
    /// <summary>Calls a tool as a consumer does: strings as string, arrays as JsonArray, other values as their JSON text.</summary>
    public static Task<string> Run(this IAiTool tool, string json)
    {
        var arguments = new Dictionary<string, object?>();
        foreach (var (key, node) in JsonNode.Parse(json)!.AsObject())
        {
            arguments[key] = node switch
            {
                JsonArray array => (object)array.DeepClone(),
                JsonValue value when value.GetValueKind() == System.Text.Json.JsonValueKind.String => value.GetValue<string>(),
                _ => node?.ToJsonString()
            };
        }
        return tool.ExecuteAsync(arguments);
    }

    public static JsonNode Node(string text) => JsonNode.Parse(text)!;

    /// <summary>Starts the stand-in app of stubs/ on a free port of 127.0.0.1 and returns it with its address.</summary>
    public static async Task<(WebApplication App, string Url)> StartStandInsAsync()
    {
        var app = Galvaza.StandIns.StandInApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return (app, app.Urls.First());
    }
}

/// <summary>Stands for the consumer's handler: answers every question from a queue and records what was asked.</summary>
internal sealed class ScriptedUserHandler(params string?[] answers) : IUserCallbackHandler
{
    private readonly Queue<string?> _answers = new(answers);

    public List<UserQuestionRequest> Asked { get; } = new();

    public Task<UserQuestionResult> AskUserAsync(UserQuestionRequest request, CancellationToken cancellationToken)
    {
        Asked.Add(request);
        string? answer = _answers.Count > 0 ? _answers.Dequeue() : null;
        return Task.FromResult(new UserQuestionResult
        {
            WasCancelled = answer == null,
            Response = answer,
            SelectedChoices = answer?.Split(',').Where(request.Choices.Contains).ToList() ?? new()
        });
    }
}
