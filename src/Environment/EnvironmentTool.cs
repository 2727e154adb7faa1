/*
 * Answers a query about the local machine with a string, chosen by the 'action' argument. It can
 * return a compact JSON summary of OS, processor count, memory and drives, one environment
 * variable as 'name=value', all variables as JSON, or a fixed set of folder paths as JSON.
 * ExecuteAsync does all its work synchronously and wraps each result in a completed task. Hardware
 * and variable data come from EnvironmentHelper, and JSON comes from JSonHelper with its Compact
 * settings. Exceptions raised inside the switch are returned as an error string instead of being
 * thrown.
 */
using Galvaza.Shared.Environment;
using Galvaza.Shared.Environment.Models;
using Galvaza.Shared.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Galvaza.Shared.AI.Tools.Environment
{
    public sealed class EnvironmentTool : IAiTool
    {
        public string Name => "local_environment";
        public string Description => "Retrieves local system environment details: OS info, CPU, RAM, GPU, storage drives, environment variables, and special folder paths.";
        public string Group => "Environment";
        /// <summary>
        /// This is expression-bodied, so each read builds a new schema object. Only 'action' is
        /// marked required; the need for 'variableName' with get_variable is enforced in
        /// ExecuteAsync instead.
        /// </summary>
        public JsonObject ParametersSchema => new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["action"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Action: 'system_info' (hardware/OS overview), 'get_variable' (reads env var), 'list_variables' (all env vars), 'special_folders'."
                },
                ["variableName"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Environment variable name for 'get_variable'."
                }
            },
            ["required"] = new JsonArray("action")
        };

        public Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A missing, non-string or blank action falls back to system_info. Otherwise it is
            // trimmed and lower-cased, so ' Get_Variable ' matches the get_variable case.
            string action = (arguments.TryGetValue("action", out var actObj) && actObj is string a && !string.IsNullOrWhiteSpace(a))
                ? a.Trim().ToLowerInvariant()
                : "system_info";

            try
            {
                switch (action)
                {
                    case "system_info":
                        SystemInfo sys = EnvironmentHelper.SystemInfo;
                        MemoryInfo mem = EnvironmentHelper.MemoryInfo;
                        IReadOnlyList<DriveStorageInfo> drives = EnvironmentHelper.DriveInfo;
                        // Memory is reported in megabytes by dividing by 1,048,576, and drive
                        // sizes in gigabytes by dividing by 1,073,741,824; for example,
                        // 4,294,967,296 available bytes gives FreeMB 4096.
                        return Task.FromResult(JSonHelper.SaveAsJson(new
                        {
                            OS = sys.OSVersion,
                            Description = sys.OSDescription,
                            Architecture = sys.OSArchitecture,
                            Cores = sys.ProcessorCount,
                            Ram = new
                            {
                                FreeMB = mem.TotalAvailableMemoryBytes / (1024 * 1024),
                                UsedPercent = mem.MemoryLoadPercentage
                            },
                            Drives = drives.Select(d => new
                            {
                                d.Name,
                                d.DriveFormat,
                                TotalGB = d.TotalSizeBytes / (1024 * 1024 * 1024),
                                FreeGB = d.AvailableFreeSpaceBytes / (1024 * 1024 * 1024)
                            }).ToList()
                        }, JSonHelper.Compact));

                    case "get_variable":
                        // The argument is read through ToString, so a non-string value is accepted
                        // in its text form, and surrounding whitespace is trimmed before the
                        // lookup.
                        string? varName = arguments.TryGetValue("variableName", out var varObj) && varObj != null ? varObj.ToString()?.Trim() : null;
                        if (string.IsNullOrWhiteSpace(varName))
                            return Task.FromResult("Error: 'variableName' is required for get_variable.");

                        string? varValue = System.Environment.GetEnvironmentVariable(varName);
                        // A variable that is set comes back as plain 'NAME=value' text, not JSON.
                        // An unset one, for which GetEnvironmentVariable gives null, produces an
                        // informational message without the 'Error:' prefix.
                        return Task.FromResult(varValue != null ? $"{varName}={varValue}" : $"Environment variable '{varName}' is not set.");

                    case "list_variables":
                        var allVars = EnvironmentHelper.GetVariables();
                        return Task.FromResult(JSonHelper.SaveAsJson(allVars, JSonHelper.Compact));

                    case "special_folders":
                        // Temp comes from Path.GetTempPath and CurrentDirectory from the process's
                        // working directory, so these two entries reflect process state at call
                        // time rather than a special-folder lookup.
                        return Task.FromResult(JSonHelper.SaveAsJson(new Dictionary<string, string>
                        {
                            ["ApplicationData"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            ["LocalApplicationData"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                            ["MyDocuments"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                            ["Desktop"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                            ["UserProfile"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                            ["Temp"] = System.IO.Path.GetTempPath(),
                            ["CurrentDirectory"] = System.Environment.CurrentDirectory
                        }, JSonHelper.Compact));

                    default:
                        // Unknown actions get a message listing the four accepted values instead
                        // of an exception.
                        return Task.FromResult($"Unrecognized action '{action}'. Available: system_info, get_variable, list_variables, special_folders.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the exception type and stack trace are
                // dropped.
                return Task.FromResult($"Error querying environment: {ex.Message}");
            }
        }
    }
}
