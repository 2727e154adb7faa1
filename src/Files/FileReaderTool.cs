/*
 * Reads a text file and returns a chosen line range as one string, each line prefixed with its
 * 1-based number and a colon. The whole file is loaded with ReadAllLinesAsync before the range is
 * applied, so the optional bounds only trim the output. A missing path, a missing file and read
 * failures all come back as strings starting with 'Error'.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text;

namespace Galvaza.Shared.AI.Tools.Files
{
    public sealed class FileReaderTool : IAiTool
    {
            public string Name => "file_reader";
            public string Description => "Reads text content from a file at the specified path.";
            public string Group => "Files";
            public JsonObject ParametersSchema => new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Absolute or relative file path to read."
                    },
                    ["startLine"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Optional 1-based start line."
                    },
                    ["endLine"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Optional 1-based end line."
                    }
                },
                ["required"] = new JsonArray("path")
            };

            public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, System.Threading.CancellationToken cancellationToken = default)
            {
                if (!arguments.TryGetValue("path", out var pathObj) || pathObj is not string path || string.IsNullOrWhiteSpace(path))
                    return "Error: Missing required argument 'path'.";

                // Existence is checked before the try block, so a missing file gives a not-found
                // message rather than the generic read error.
                if (!File.Exists(path))
                    return $"Error: File not found at path '{path}'.";

                try
                {
                    var lines = await File.ReadAllLinesAsync(path, cancellationToken);
                    // The defaults cover the whole file. For an empty file with no startLine, the
                    // loop runs zero times and an empty string is returned.
                    int startLine = 1;
                    int endLine = lines.Length;

                    // Any start argument whose text parses to a positive integer is used, clamped
                    // to the line count. In a 10-line file, startLine 15 becomes 10, so only the
                    // last line is returned. Zero, negative or unparseable values keep the default
                    // of 1.
                    if (arguments.TryGetValue("startLine", out var startObj) && startObj != null && int.TryParse(startObj.ToString(), out var parsedStart) && parsedStart > 0)
                    {
                        startLine = Math.Min(parsedStart, lines.Length);
                    }
                    if (arguments.TryGetValue("endLine", out var endObj) && endObj != null && int.TryParse(endObj.ToString(), out var parsedEnd) && parsedEnd >= startLine)
                    {
                        endLine = Math.Min(parsedEnd, lines.Length);
                    }
                    var sb = new StringBuilder();
                    // Converts the 1-based inclusive range to 0-based indexes: startLine 8 and
                    // endLine 10 visit indexes 7 to 9 and print '8: ...' through '10: ...'.
                    for (int i = startLine - 1; i < endLine; i++)
                    {
                        sb.AppendLine($"{i + 1}: {lines[i]}");
                    }

                    return sb.ToString();
                }
                catch (Exception ex)
                {
                    // A cancelled read also lands here, since OperationCanceledException derives
                    // from Exception, and is reported as a read error string.
                    return $"Error reading file '{path}': {ex.Message}";
                }
            }
    }
}
