/*
 * Tests the SQL tools, whose Run takes JSON holding the SQL and returns "Rows affected: N", a JSON
 * array of rows, or an "Error..." string. SqlCommandTool works on a connection the test owns.
 * MultiDatabaseTool, when it has no connection details, asks a scripted handler for a provider and
 * a connection string, and a later tool without a handler must find that connection by name alone.
 * The postgresql and mariadb cases need servers on the given loopback ports.
 */
using Galvaza.Shared.AI.Tools.Database;
using Microsoft.Data.Sqlite;
using static Galvaza.Shared.AI.Tools.Tests.TestSupport;

namespace Galvaza.Shared.AI.Tools.Tests;

public class DatabaseToolTests
{
    [Fact]
    public async Task SqlCommandTool_RunsStatementsOnTheCallersConnection()
    {
        // The in-memory database lasts only as long as this connection, so every statement must go
        // through the same connection to see the table.
        using var connection = new SqliteConnection("Data Source=:memory:");
        var tool = new SqlCommandTool(connection);
        await tool.Run("""{"sql":"CREATE TABLE pets (name TEXT, age INTEGER)"}""");
        Assert.Equal("Rows affected: 2", await tool.Run("""{"sql":"INSERT INTO pets VALUES ('Rex', 3), ('Tom', NULL)"}"""));
        // Column names become keys and SQL NULL becomes JSON null.
        Assert.Equal("""[{"name":"Rex","age":3},{"name":"Tom","age":null}]""", await tool.Run("""{"sql":"SELECT * FROM pets ORDER BY name"}"""));
        Assert.StartsWith("Error executing SQL:", await tool.Run("""{"sql":"SELECT * FROM nowhere"}"""));
    }

    [Theory]
    [InlineData("sqlite", "Data Source={0}.db")]
    [InlineData("postgresql", "Host=127.0.0.1;Port=55432;Username=postgres;Password=galvaza;Database=postgres")]
    [InlineData("mariadb", "Server=127.0.0.1;Port=53306;User ID=galvaza;Password=galvaza;Database=galvaza")]
    public async Task MultiDatabaseTool_AsksSavesAndFindsTheConnectionAgain(string provider, string connectionString)
    {
        // "t" followed by the GUID's hex, cut to 12 characters, gives a name that starts with a
        // letter and differs on each run, so tables left on the servers by earlier runs don't
        // clash.
        string table = $"t{Guid.NewGuid():N}"[..12];
        int value = Random.Shared.Next(1000, 9999);
        string connName = $"test-{provider}-{table}";
        // Only the sqlite string contains {0}, which is filled with a temp file path named after
        // the table; Format leaves the others unchanged.
        var handler = new ScriptedUserHandler(provider, string.Format(connectionString, Path.Combine(Path.GetTempPath(), table)));

        Assert.StartsWith("Rows affected:", await new MultiDatabaseTool(handler).Run($$"""{"connectionName":"{{connName}}","sql":"CREATE TABLE {{table}} (n INT)"}"""));
        Assert.Equal(2, handler.Asked.Count);

        var tool = new MultiDatabaseTool();
        Assert.Equal("Rows affected: 1", await tool.Run($$"""{"connectionName":"{{connName}}","sql":"INSERT INTO {{table}} VALUES ({{value}})"}"""));
        Assert.Equal($$"""[{"n":{{value}}}]""", await tool.Run($$"""{"action":"query","connectionName":"{{connName}}","sql":"SELECT n FROM {{table}}"}"""));
        Assert.Contains($"\"table_name\":\"{table}\"", await tool.Run($$"""{"action":"list_tables","connectionName":"{{connName}}"}"""));
        Assert.StartsWith("Error executing SQL:", await tool.Run($$"""{"connectionName":"{{connName}}","sql":"SELEC 1"}"""));
        Assert.Contains($"\"Name\":\"{connName}\"", await tool.Run("""{"action":"list_saved_connections"}"""));
        // The listing must not show passwords; the sqlite string has none, so this check matters
        // only for the server providers.
        Assert.DoesNotContain("Password=", await tool.Run("""{"action":"list_saved_connections"}"""));
    }

    [Fact]
    public async Task MultiDatabaseTool_ReportsMissingOrUnknownConnections()
    {
        var tool = new MultiDatabaseTool();
        Assert.StartsWith("Error: Unknown database provider 'oracle'", await tool.Run("""{"provider":"oracle","connectionString":"x","sql":"SELECT 1"}"""));
        Assert.StartsWith("Error: Missing required database connection details", await tool.Run("""{"sql":"SELECT 1"}"""));
        Assert.StartsWith("Error: 'sql'", await tool.Run("""{"provider":"sqlite","connectionString":"Data Source=:memory:"}"""));
    }
}
