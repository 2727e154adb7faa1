/*
 * Serves two kinds of file query selected by 'action': 'info' returns metadata for one file, and
 * every other action lists files under a directory that match a wildcard pattern. Results are
 * serialised to compact JSON through JSonHelper, while bad arguments and exceptions come back as
 * plain strings starting with 'Error'. Directory, pattern and the recursion flag are resolved
 * before the action is examined, so they are computed for 'info' too, though that branch ignores
 * them. All work is synchronous and wrapped in completed tasks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Files
{
    public sealed class FileSearchTool : IAiTool
    {
            public string Name => "file_search";
            public string Description => "Searches for files matching a pattern, lists files in a directory, or retrieves file metadata (size, last modified, line count, MD5 hash).";
            public string Group => "Files";
            public JsonObject ParametersSchema => new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["action"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Operation: 'search' (find files matching search pattern), 'list' (list directory contents), 'info' (get file metadata)."
                    },
                    ["directory"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Directory path to search or list."
                    },
                    ["pattern"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Search pattern (e.g. '*.json', '*.txt', '*character*')."
                    },
                    ["recursive"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Whether to search recursively across subdirectories (default true)."
                    },
                    ["filePath"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Target file path when action is 'info'."
                    }
                },
                ["required"] = new JsonArray("action")
            };

            public Task<string> ExecuteAsync(Dictionary<string, object> arguments, System.Threading.CancellationToken cancellationToken = default)
            {
                // A missing or blank action defaults to 'search'. Trimming and lower-casing let
                // 'INFO' select the metadata branch.
                string action = (arguments.TryGetValue("action", out var actObj) && actObj is string a && !string.IsNullOrWhiteSpace(a))
                    ? a.Trim().ToLowerInvariant()
                    : "search";

                // Without a directory argument, the process's current directory is searched, so
                // results depend on where the host was started.
                string dir = (arguments.TryGetValue("directory", out var dirObj) && dirObj is string d && !string.IsNullOrWhiteSpace(d))
                    ? d.Trim()
                    : Directory.GetCurrentDirectory();

                // '*.*' is used when no pattern is given. The pattern goes straight to
                // Directory.GetFiles, so that method's wildcard rules apply.
                string pattern = (arguments.TryGetValue("pattern", out var patObj) && patObj is string p && !string.IsNullOrWhiteSpace(p))
                    ? p.Trim()
                    : "*.*";

                // Recursion is on when the argument is absent or null. Otherwise it is on only
                // when the argument's text parses as true, so 'false', 'no' or any unparseable
                // text turns it off.
                bool recursive = !arguments.TryGetValue("recursive", out var recObj) || recObj == null || (bool.TryParse(recObj.ToString(), out bool recVal) && recVal);

                try
                {
                    if (action == "info")
                    {
                        string? filePath = arguments.TryGetValue("filePath", out var fpObj) && fpObj is string fp && !string.IsNullOrWhiteSpace(fp)
                            ? fp.Trim()
                            : null;

                        // A blank or absent filePath and a path that does not exist produce the
                        // same not-found message.
                        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                            return Task.FromResult($"Error: File '{filePath}' not found.");

                        var fi = new FileInfo(filePath);
                        // LineCount comes from reading every line of the file, while SizeBytes and
                        // the timestamps come from FileInfo without reading content.
                        int lines = File.ReadAllLines(filePath).Length;

                        // Created and LastModified are UTC times, not local times.
                        return Task.FromResult(JSonHelper.SaveAsJson(
                            new
                            {
                                FullPath = fi.FullName,
                                Name = fi.Name,
                                SizeBytes = fi.Length,
                                Created = fi.CreationTimeUtc,
                                LastModified = fi.LastWriteTimeUtc,
                                LineCount = lines
                            }
                        , JSonHelper.Compact));
                    }

                    // This point is reached by 'search', 'list' and any unrecognised action alike,
                    // since only 'info' branches off above.
                    if (!Directory.Exists(dir))
                        return Task.FromResult($"Error: Directory '{dir}' does not exist.");

                    var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    // GetFiles returns the full match list, and only the first 100 entries are
                    // kept, in the order GetFiles produces them. Each entry holds the name, full
                    // path, length in bytes and last write time in UTC.
                    var files = Directory.GetFiles(dir, pattern, searchOption)
                        .Select(f => new FileInfo(f))
                        .Take(100)
                        .Select(fi => new { fi.Name, FullPath = fi.FullName, fi.Length, fi.LastWriteTimeUtc })
                        .ToList();

                    return Task.FromResult(JSonHelper.SaveAsJson(files, JSonHelper.Compact));
                }
                catch (Exception ex)
                {
                    // An exception from any directory during enumeration ends the whole request
                    // with this message, so no partial list is returned.
                    return Task.FromResult($"Error executing file_search: {ex.Message}");
                }
            }
    }
}
