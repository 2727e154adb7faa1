/*
 * Runs one SQL statement on a caller-supplied connection and returns either the rows as compact
 * JSON or a count of affected rows, turning any failure into an error string. The connection is
 * opened here when needed but never disposed, so its lifetime stays with the caller;
 * MultiDatabaseTool, for instance, wraps it in its own await using.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Database;

/// <summary>
/// Runs SQL on the database connection the caller supplies.
/// </summary>
public sealed class SqlCommandTool : IAiTool
{
    private const int MaxRows = 500;

    private readonly DbConnection _connection;

    public SqlCommandTool(DbConnection connection)
    {
        _connection = connection;
    }

    public string Name => "sql_command";
    public string Description => $"Runs a SQL statement on the application's database. Queries return their rows as JSON (up to {MaxRows}); other statements return the number of rows affected.";
    public string Group => "Database";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["sql"] = new JsonObject { ["type"] = "string", ["description"] = "The SQL statement to run." }
        },
        ["required"] = new JsonArray { "sql" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        if (!arguments.TryGetValue("sql", out var sqlObj) || sqlObj is not string sql || string.IsNullOrWhiteSpace(sql))
            return "Error: Missing required argument 'sql'.";

        try
        {
            if (_connection.State != ConnectionState.Open)
                await _connection.OpenAsync(cancellationToken);

            await using var command = _connection.CreateCommand();
            command.CommandText = sql;
            // A reader is used for every statement; a FieldCount of zero means no result set, as
            // with INSERT or UPDATE.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (reader.FieldCount == 0)
                return $"Rows affected: {reader.RecordsAffected}";

            var rows = new List<Dictionary<string, object?>>();
            // Rows past MaxRows are left unread, so a 2,000-row result returns only the first 500
            // with no marker; only the first result set is read.
            while (rows.Count < MaxRows && await reader.ReadAsync(cancellationToken))
            {
                var row = new Dictionary<string, object?>();
                // Columns that share a name keep only the last one's value; DBNull becomes null.
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows.SaveAsJson(JSonHelper.Compact);
        }
        catch (Exception ex)
        {
            return $"Error executing SQL: {ex.Message}";
        }
    }
}
