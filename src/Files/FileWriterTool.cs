/*
 * Writes a text argument to a file, either replacing its contents or appending, and reports how
 * many characters were written. Missing parent directories are created first, so a path into a new
 * folder can succeed. Validation failures and I/O exceptions are returned as 'Error' strings
 * instead of being thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Tools.Files
{
    public sealed class FileWriterTool : IAiTool
    {
            public string Name => "file_writer";
            public string Description => "Writes or appends text content to a file at the specified path.";
            public string Group => "Files";
            public JsonObject ParametersSchema => new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Absolute or relative file path to write."
                    },
                    ["content"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Text content to write to the file."
                    },
                    ["append"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Set to true to append to existing file; false to overwrite."
                    }
                },
                ["required"] = new JsonArray("path", "content")
            };

            public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, System.Threading.CancellationToken cancellationToken = default)
            {
                if (!arguments.TryGetValue("path", out var pathObj) || pathObj is not string path || string.IsNullOrWhiteSpace(path))
                    return "Error: Missing required argument 'path'.";

                // Content that is present but null is rejected. Any other value, including a
                // non-string, is written as its ToString text.
                if (!arguments.TryGetValue("content", out var contentObj) || contentObj == null)
                    return "Error: Missing required argument 'content'.";

                string content = contentObj.ToString() ?? string.Empty;
                // Appending happens only when the argument's text parses as true. Absent, null,
                // 'false' or unparseable values all overwrite the file.
                bool append = arguments.TryGetValue("append", out var appendObj) && appendObj != null && bool.TryParse(appendObj.ToString(), out bool parsedAppend) && parsedAppend;

                try
                {
                    // Ensure directory exists
                    var dir = Path.GetDirectoryName(path);
                    // For a bare file name such as 'notes.txt', GetDirectoryName gives no
                    // directory part, so nothing is created and the relative path resolves against
                    // the current directory. CreateDirectory also builds any missing intermediate
                    // folders.
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Both calls create the file when it does not exist, so they differ only for
                    // an existing file.
                    if (append)
                    {
                        await File.AppendAllTextAsync(path, content, cancellationToken);
                    }
                    else
                    {
                        await File.WriteAllTextAsync(path, content, cancellationToken);
                    }

                    // The count is content.Length in UTF-16 characters, not bytes on disk; 'héllo'
                    // reports 5 regardless of how it is encoded.
                    return $"Successfully {(append ? "appended" : "wrote")} {content.Length} characters to '{path}'.";
                }
                catch (Exception ex)
                {
                    // Cancellation through the token also ends up here and is reported as a write
                    // error.
                    return $"Error writing file '{path}': {ex.Message}";
                }
            }
    }
}
