/*
 * Runs SQL against PostgreSQL, MySQL/MariaDB or SQLite, or lists tables or saved database
 * profiles. Connection details come from the arguments first, then from a saved profile named by
 * connectionName, and finally from prompts through the user callback handler. The provider picks
 * both the ADO.NET connection class and the SQL used to list tables. The details are saved back to
 * settings, and the actual run is handed to SqlCommandTool, which opens the connection and formats
 * the result.
 */
using System.Data.Common;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools.Settings;
using Galvaza.Shared.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace Galvaza.Shared.AI.Tools.Database;

/// <summary>
/// Queries PostgreSQL, MySQL/MariaDB or SQLite databases, by connection string or by a saved connection profile.
/// </summary>
public sealed class MultiDatabaseTool : IAiTool
{
    private readonly IUserCallbackHandler? _userCallbackHandler;

    public MultiDatabaseTool(IUserCallbackHandler? userCallbackHandler = null)
    {
        _userCallbackHandler = userCallbackHandler;
    }

    public string Name => "multi_database";
    public string Description => "Runs SQL on, or lists the tables of, a PostgreSQL, MySQL/MariaDB or SQLite database. Connections are saved by name; missing details are requested from the user.";
    public string Group => "Database";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'query' (runs sql), 'list_tables', 'list_saved_connections'." },
            ["connectionName"] = new JsonObject { ["type"] = "string", ["description"] = "Name of a saved database connection, or a name to save this connection under." },
            ["provider"] = new JsonObject { ["type"] = "string", ["description"] = "'postgresql', 'mysql' (also MariaDB) or 'sqlite'." },
            ["connectionString"] = new JsonObject { ["type"] = "string", ["description"] = "ADO.NET connection string for the provider." },
            ["sql"] = new JsonObject { ["type"] = "string", ["description"] = "SQL to run for 'query'." }
        },
        ["required"] = new JsonArray { "action" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // A missing or blank action means "query"; trimming and lowercasing make " List_Tables "
        // match.
        string action = arguments.TryGetValue("action", out object? aObj) && aObj is string aStr && !string.IsNullOrWhiteSpace(aStr)
            ? aStr.Trim().ToLowerInvariant() : "query";

        GalvazaAiToolsSettings settings = GalvazaAiToolsSettings.Load();

        if (action == "list_saved_connections")
        {
            // Only profiles whose Type is "Database" are listed, and only their name, provider,
            // host and database name, never the connection string.
            return settings.Connections.Values
                .Where(c => string.Equals(c.Type, "Database", StringComparison.OrdinalIgnoreCase))
                .Select(c => new { c.Name, c.Provider, c.Host, c.DatabaseName }).ToList()
                .SaveAsJson(JSonHelper.Compact);
        }
        if (action != "query" && action != "list_tables")
            return $"Unrecognized action '{action}'. Available: query, list_tables, list_saved_connections.";

        string? connName = ToolInput.GetString(arguments, "connectionName");
        string provider = ToolInput.GetString(arguments, "provider") ?? string.Empty;
        string connectionString = ToolInput.GetString(arguments, "connectionString") ?? string.Empty;

        // Saved values only fill what the arguments left blank, so an explicit provider or
        // connection string overrides the profile.
        if (!string.IsNullOrWhiteSpace(connName) && settings.TryGetConnection(connName, out ToolConnectionProfile? saved) && saved != null)
        {
            if (string.IsNullOrWhiteSpace(provider)) provider = saved.Provider;
            if (string.IsNullOrWhiteSpace(connectionString)) connectionString = saved.ConnectionString;
        }

        // Prompts come after the profile lookup, so a saved profile spares the user both
        // questions.
        if (string.IsNullOrWhiteSpace(provider))
            provider = await _userCallbackHandler.PromptAsync("Database Provider", "Which database provider should be used?", cancellationToken, "postgresql", "mysql", "sqlite");
        if (string.IsNullOrWhiteSpace(connectionString))
            connectionString = await _userCallbackHandler.PromptAsync("Connection String", $"Please enter the {provider} connection string:", cancellationToken);

        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(connectionString))
            return "Error: Missing required database connection details (provider, connectionString).";

        (DbConnection Connection, string TablesSql)? target;
        try
        {
            // Creating a provider connection can throw on a malformed connection string, which the
            // catch below reports. Aliases such as "postgres", "npgsql" and "mariadb" map to the
            // same classes.
            target = provider.Trim().ToLowerInvariant() switch
            {
                "postgresql" or "postgres" or "npgsql" => (new NpgsqlConnection(connectionString),
                    "SELECT table_schema, table_name FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY 1, 2"),
                "mysql" or "mariadb" => (new MySqlConnection(connectionString),
                    "SELECT table_name AS table_name FROM information_schema.tables WHERE table_schema = DATABASE() ORDER BY 1"),
                "sqlite" => (new SqliteConnection(connectionString),
                    "SELECT name AS table_name FROM sqlite_master WHERE type = 'table' ORDER BY name"),
                _ => null
            };
        }
        catch (Exception ex)
        {
            return $"Error: Invalid {provider} connection string: {ex.Message}";
        }
        // Null here means the provider matched no case in the switch.
        if (target == null)
            return $"Error: Unknown database provider '{provider}'. Available: postgresql, mysql, sqlite.";

        var (connection, tablesSql) = target.Value;
        // list_tables ignores any sql argument and runs the provider's catalog query instead.
        string sql = action == "list_tables" ? tablesSql : ToolInput.GetString(arguments, "sql") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sql))
            return "Error: 'sql' argument is required for query.";

        // The connection is disposed when this block ends, whether the query succeeded or threw.
        await using (connection)
        {
            // Saved before the SQL runs, so the profile is stored even if the query then fails.
            // Host and DatabaseName are read from the connection object, which has not been opened
            // yet at this point.
            settings.SaveConnection(connName, "Database", new ToolConnectionProfile
            {
                Provider = provider,
                ConnectionString = connectionString,
                Host = connection.DataSource,
                DatabaseName = connection.Database
            });

            // SqlCommandTool opens the connection itself and turns errors into text, so its string
            // is returned unchanged.
            return await new SqlCommandTool(connection).ExecuteAsync(new Dictionary<string, object?> { ["sql"] = sql }, cancellationToken);
        }
    }
}
