/*
 * Checks that registering the default tools returns the same registry and yields the 22 listed
 * names. A working sql_command tool is added only when a database connection is passed along with
 * a user handler, and that handler answers ask_user.
 */
using Microsoft.Data.Sqlite;

namespace Galvaza.Shared.AI.Tools.Tests;

public class RegistryTests
{
    /// <summary>
    /// Kept in sorted order, because the first check compares it element by element with the sorted
    /// tool names.
    /// </summary>
    private static readonly string[] DefaultTools =
    {
        "ask_user", "cards_game_manager", "csharp_runner", "dice_roller", "email_sender", "encryption_tool", "file_reader",
        "file_search", "file_writer", "generic_utility", "internet_web_utility", "javascript_runner", "json_helper",
        "list_data_processor", "local_environment", "multi_database", "notebook_api", "python_runner", "random_bag_draw",
        "roman_numeral", "ssh_client", "transip_domain_manager"
    };

    [Fact]
    public async Task RegisterDefaultTools_RegistersEveryToolAndSqlOnlyWithAConnection()
    {
        var registry = new AiToolRegistry();
        Assert.Same(registry, registry.RegisterDefaultTools());
        Assert.Equal(DefaultTools, registry.Tools.Select(t => t.Name).Order());

        using var connection = new SqliteConnection("Data Source=:memory:");
        // The scripted handler answers "yes" to the first question, and the ask_user call below
        // receives that answer.
        var withSql = new AiToolRegistry().RegisterDefaultTools(connection, new ScriptedUserHandler("yes"));
        Assert.Equal(DefaultTools.Append("sql_command").Order(), withSql.Tools.Select(t => t.Name).Order());
        Assert.Equal("""[{"n":1}]""", await withSql.GetTool("sql_command")!.Run("""{"sql":"SELECT 1 AS n"}"""));
        Assert.Contains("\"Response\": \"yes\"", await withSql.GetTool("ask_user")!.Run("""{"question":"Go?"}"""));

        // Calling the extension method directly on a null registry must throw
        // ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => AiToolRegistryExtensions.RegisterDefaultTools(null!));
    }
}
