/*
 * Drives NotebookTool through a NotebookClient against the local server that StartStandInsAsync
 * starts. The tool registers, creates a group and a note, lists, reads, updates and deletes, and
 * then a fresh tool logs in from the saved connection name. A new GUID makes the user name
 * different on each run.
 */
using Galvaza.Shared.AI.Tools.Notebook;
using Galvaza.Shared.Notebook;
using static Galvaza.Shared.AI.Tools.Tests.TestSupport;

namespace Galvaza.Shared.AI.Tools.Tests;

public class NotebookToolTests
{
    [Fact]
    public async Task NotebookTool_ManagesNotesAgainstTheStandIn()
    {
        var (app, url) = await StartStandInsAsync();
        await using var _ = app;
        var tool = new NotebookTool(new NotebookClient(url, null));
        string user = $"u{Guid.NewGuid():N}", connName = $"test-notebook-{user}";

        Assert.StartsWith($"Registered and authenticated as '{user}'", await tool.Run($$"""{"action":"register","connectionName":"{{connName}}","username":"{{user}}","password":"pw-1"}"""));
        string groupId = Node(await tool.Run("""{"action":"create_group","groupName":"Work","groupDescription":"Job notes"}"""))["Id"]!.GetValue<string>();
        // The note names its group only by name and gives no markdown flag, yet it is expected
        // back with that group's id and IsMarkdown true.
        var created = Node(await tool.Run("""{"action":"create_note","groupName":"Work","title":"Plan","content":"Write tests"}"""));
        Assert.Equal((groupId, true), (created["GroupId"]!.GetValue<string>(), created["IsMarkdown"]!.GetValue<bool>()));
        string noteId = created["Id"]!.GetValue<string>();
        Assert.Single(Node(await tool.Run("""{"action":"list_groups"}""")).AsArray());

        Assert.Equal("Plan", Node(await tool.Run($$"""{"action":"list_notes","groupId":"{{groupId}}"}"""))[0]!["Title"]!.GetValue<string>());
        Assert.Equal("Write tests", Node(await tool.Run($$"""{"action":"get_note","noteId":"{{noteId}}"}"""))["Description"]!.GetValue<string>());
        // The update names no group, and the note is expected to stay in its group.
        var updated = Node(await tool.Run($$"""{"action":"update_note","noteId":"{{noteId}}","title":"Plan v2","content":"Done","isMarkdown":false}"""));
        Assert.Equal(("Plan v2", groupId, false), (updated["Title"]!.GetValue<string>(), updated["GroupId"]!.GetValue<string>(), updated["IsMarkdown"]!.GetValue<bool>()));
        Assert.Equal($"Note '{noteId}' successfully deleted.", await tool.Run($$"""{"action":"delete_note","noteId":"{{noteId}}"}"""));
        Assert.Equal($"Note '{noteId}' not found.", await tool.Run($$"""{"action":"get_note","noteId":"{{noteId}}"}"""));
        // After the delete, that server finds nothing to remove and answers 404, which the tool
        // reports as a failed delete.
        Assert.Equal($"Failed to delete note '{noteId}'.", await tool.Run($$"""{"action":"delete_note","noteId":"{{noteId}}"}"""));

        var fresh = new NotebookTool(new NotebookClient(url, null));
        // Only connName is given, so this login depends on the credentials saved by the register
        // call.
        Assert.StartsWith($"Successfully logged in as '{user}'", await fresh.Run($$"""{"action":"login","connectionName":"{{connName}}"}"""));
        Assert.Contains("IsNewRegistration: False", await fresh.Run($$"""{"action":"ensure_user","connectionName":"{{connName}}"}"""));
        Assert.Contains("IsNewRegistration: True", await fresh.Run($$"""{"action":"ensure_user","username":"{{user}}-new"}"""));
        Assert.Contains($"\"username\":\"{user}\"", await fresh.Run("""{"action":"list_saved_connections"}"""));

        Assert.Contains("401", await fresh.Run($$"""{"action":"login","username":"{{user}}","password":"wrong"}"""));
        // A tool that never logged in holds no token the server accepts, so its route filter
        // answers 401.
        Assert.Contains("401", await new NotebookTool(new NotebookClient(url, null)).Run("""{"action":"list_notes"}"""));
        Assert.StartsWith("Error: Valid 'noteId'", await fresh.Run("""{"action":"get_note","noteId":"nope"}"""));
    }
}
