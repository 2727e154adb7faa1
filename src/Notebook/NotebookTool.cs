/*
 * Exposes a notebook web service as an AI tool: callers pass a dictionary of arguments, and
 * ExecuteAsync turns the action name into one NotebookClient call and returns a plain-text or
 * compact-JSON string. Each call loads the tool settings first. A named saved connection can fill
 * in a missing username or password and hand its stored token to the client. The register, login
 * and ensure_user actions write the resulting credentials and token back to the settings under the
 * given connection name. Argument problems and caught exceptions come back as strings, not thrown
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Galvaza.Shared.AI.Tools.Settings;
using Galvaza.Shared.Json;
using Galvaza.Shared.Notebook;
using Galvaza.Shared.Notebook.Models;

namespace Galvaza.Shared.AI.Tools.Notebook;

public sealed class NotebookTool : IAiTool
{
	/// <summary>
	/// Holds one client for the tool's whole lifetime, so every action on this instance goes
	/// through it.
	/// </summary>
	private readonly NotebookClient _client;

	public NotebookTool()
		: this(new NotebookClient("https://notebook.galvaza.example", null))
	{
	}

	public NotebookTool(NotebookClient client)
	{
		// A null argument is not rejected; the tool falls back to the same default client that the
		// parameterless constructor builds.
		_client = client ?? new NotebookClient("https://notebook.galvaza.example", null);
	}

	public string Name => "notebook_api";

	public string Description => "Interacts with the Galvaza Notebook Web API (https://notebook.galvaza.example) to register, login, manage note groups, and create, list, update, or delete notes.";

	public string Group => "Notebook";

	/// <summary>
	/// Builds a new schema object on every access. Only 'action' is required here, so the
	/// per-action checks in ExecuteAsync do the real argument validation.
	/// </summary>
	public JsonObject ParametersSchema => new()
	{
		["type"] = "object",
		["properties"] = new JsonObject
		{
			["action"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Action: 'register', 'login', 'ensure_user', 'list_groups', 'create_group', 'list_notes', 'get_note', 'create_note', 'update_note', 'delete_note', 'list_saved_connections'."
			},
			["connectionName"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Name of a saved Notebook connection profile, or custom name to save this Notebook connection under."
			},
			["username"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Username for register, login, or ensure_user."
			},
			["password"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Password for register, login, or ensure_user."
			},
			["groupName"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Group name for create_group or create_note."
			},
			["groupDescription"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Description for create_group."
			},
			["groupId"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Group GUID string."
			},
			["noteId"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Note GUID string for get, update, or delete."
			},
			["title"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Title of the note."
			},
			["content"] = new JsonObject
			{
				["type"] = "string",
				["description"] = "Content/Description of the note."
			},
			["isMarkdown"] = new JsonObject
			{
				["type"] = "boolean",
				["description"] = "Whether note content is Markdown (default true)."
			}
		},
		["required"] = new JsonArray { "action" }
	};

	public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
	{
		// A missing, non-string or blank action falls back to 'list_notes'. Otherwise the action
		// is trimmed and lowercased, so ' Login ' matches the 'login' case.
		var action = arguments.TryGetValue("action", out var actionVal) && actionVal is string sVal && !string.IsNullOrWhiteSpace(sVal)
			? sVal.Trim().ToLowerInvariant()
			: "list_notes";

		// Settings are reloaded on every call, so saved profiles reflect whatever was last
		// written, including by earlier calls on this tool.
		var settings = GalvazaAiToolsSettings.Load(null);

		// Handled before the try block and before any connection profile is applied, so it needs
		// no credentials and never calls the service.
		if (action == "list_saved_connections")
		{
			// Keeps only profiles whose Type equals 'Notebook' ignoring case. It projects just the
			// name, URL and username, so stored passwords and tokens are left out of the reply.
			var saved = settings.Connections.Values
				.Where(c => string.Equals(c.Type, "Notebook", StringComparison.OrdinalIgnoreCase))
				.Select(c => new
				{
					name = c.Name,
					url = c.Url,
					username = c.Username
				}).ToList();
			return saved.SaveAsJson(JSonHelper.Compact);
		}

		// Apply connectionName configuration if provided
		var connName = GetStringArg(arguments, "connectionName");
		// Missing arguments become empty strings rather than null, so the whitespace checks below
		// treat absent and blank values the same.
		var username = GetStringArg(arguments, "username") ?? string.Empty;
		var password = GetStringArg(arguments, "password") ?? string.Empty;

		// Explicit username and password arguments take priority. The saved profile only fills in
		// values that are still blank. An unknown connection name is skipped silently.
		if (!string.IsNullOrWhiteSpace(connName) && settings.TryGetConnection(connName, out var conn) && conn != null)
		{
			if (string.IsNullOrWhiteSpace(username))
			{
				username = conn.Username;
			}
			if (string.IsNullOrWhiteSpace(password))
			{
				password = conn.Password;
			}

			// The token is set on the client before the switch runs, so group and note actions can
			// use a saved session without logging in again.
			if (!string.IsNullOrWhiteSpace(conn.Token))
			{
				_client.SetToken(conn.Token);
			}
		}

		try
		{
			switch (action)
			{
				case "register":
					{
						if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
						{
							return "Error: Both 'username' and 'password' are required for register.";
						}
						var resp = await _client.RegisterAsync(username, password, cancellationToken);
						// The profile stores the client's BaseUrl together with the credentials
						// and the new token, so later calls can reuse the session by connection
						// name alone.
						settings.SaveConnection(connName, "Notebook", new ToolConnectionProfile
						{
							Url = _client.BaseUrl,
							Username = username,
							Password = password,
							Token = resp.Token
						});
						return $"Registered and authenticated as '{username}'. Token expires at {resp.ExpiresAt}. Saved to settings.";
					}

				case "login":
					{
						if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
						{
							return "Error: Both 'username' and 'password' are required for login.";
						}
						var resp = await _client.LoginAsync(username, password, cancellationToken);
						settings.SaveConnection(connName, "Notebook", new ToolConnectionProfile
						{
							Url = _client.BaseUrl,
							Username = username,
							Password = password,
							Token = resp.Token
						});
						return $"Successfully logged in as '{username}'. Token expires at {resp.ExpiresAt}. Saved to settings.";
					}

				case "ensure_user":
					{
						// Unlike register and login, only a username is checked here. An empty
						// password is passed on to the client as it is.
						if (string.IsNullOrWhiteSpace(username))
						{
							return "Error: 'username' is required for ensure_user.";
						}
						var creds = await _client.EnsureUserRegisteredAndAuthenticatedAsync(username, password, cancellationToken);
						// Saves the username and password returned by the client, not the input
						// values, so any credentials the client supplied end up in the profile.
						settings.SaveConnection(connName, "Notebook", new ToolConnectionProfile
						{
							Url = _client.BaseUrl,
							Username = creds.Username,
							Password = creds.Password,
							Token = creds.Token
						});
						return $"User '{username}' is ready and authenticated. IsNewRegistration: {creds.IsNewRegistration}. Saved to settings.";
					}

				case "list_groups":
					{
						var groups = await _client.GetGroupsAsync(cancellationToken);
						return groups.SaveAsJson(JSonHelper.Compact);
					}

				case "create_group":
					{
						var groupName = GetStringArg(arguments, "groupName");
						var groupDesc = GetStringArg(arguments, "groupDescription");
						if (string.IsNullOrWhiteSpace(groupName))
						{
							return "Error: 'groupName' is required to create a group.";
						}
						var group = await _client.CreateGroupAsync(groupName, groupDesc, cancellationToken);
						return group.SaveAsJson(JSonHelper.Compact);
					}

				case "list_notes":
					{
						Guid? targetGroupId = null;
						var gidStr = GetStringArg(arguments, "groupId");
						// A groupId that does not parse as a GUID is ignored rather than reported,
						// so null is passed and the group filter is dropped.
						if (!string.IsNullOrWhiteSpace(gidStr) && Guid.TryParse(gidStr, out var parsedGroupId))
						{
							targetGroupId = parsedGroupId;
						}

						var notes = await _client.GetNotesAsync(targetGroupId, cancellationToken);
						return notes.SaveAsJson(JSonHelper.Compact);
					}

				case "get_note":
					{
						var noteIdStr = GetStringArg(arguments, "noteId");
						if (string.IsNullOrWhiteSpace(noteIdStr) || !Guid.TryParse(noteIdStr, out var noteId))
						{
							return "Error: Valid 'noteId' GUID is required to get a note.";
						}

						var note = await _client.GetNoteAsync(noteId, cancellationToken);
						return note != null ? note.SaveAsJson(JSonHelper.Compact) : $"Note '{noteId}' not found.";
					}

				case "create_note":
					{
						var title = GetStringArg(arguments, "title");
						var content = GetStringArg(arguments, "content");
						if (string.IsNullOrWhiteSpace(title))
						{
							return "Error: 'title' is required to create a note.";
						}

						// Target group resolution
						Guid targetGroupId = Guid.Empty;
						// An explicit, valid groupId wins. If it is absent or does not parse, the
						// note goes to a group looked up or created by name.
						var gidStr = GetStringArg(arguments, "groupId");
						if (!string.IsNullOrWhiteSpace(gidStr) && Guid.TryParse(gidStr, out var parsedGid))
						{
							targetGroupId = parsedGid;
						}
						else
						{
							// With no groupName either, the note goes into a group named 'AI
							// Notes'.
							var gName = GetStringArg(arguments, "groupName") ?? "AI Notes";
							var defaultGroup = await _client.EnsureGroupExistsAsync(gName, "Notes created by AI", cancellationToken);
							targetGroupId = defaultGroup.Id;
						}

						var isMarkdown = true;
						// Defaults to true only when the key is absent or null.
						if (arguments.TryGetValue("isMarkdown", out var mdVal) && mdVal is not null)
						{
							// The value is parsed from its ToString form, so a boolean true
							// ('True') or the string 'true' gives true, while 'yes' or 1 fail to
							// parse and give false.
							isMarkdown = bool.TryParse(mdVal.ToString(), out var mdBool) && mdBool;
						}

						var createReq = new CreateNoteRequest
						{
							GroupId = targetGroupId,
							Title = title,
							Description = content,
							IsMarkdown = isMarkdown
						};

						var created = await _client.CreateNoteAsync(createReq, cancellationToken);
						return created.SaveAsJson(JSonHelper.Compact);
					}

				case "update_note":
					{
						var noteIdStr = GetStringArg(arguments, "noteId");
						if (string.IsNullOrWhiteSpace(noteIdStr) || !Guid.TryParse(noteIdStr, out var noteId))
						{
							return "Error: Valid 'noteId' GUID is required to update a note.";
						}

						var title = GetStringArg(arguments, "title");
						var content = GetStringArg(arguments, "content");
						if (string.IsNullOrWhiteSpace(title))
						{
							return "Error: 'title' is required to update a note.";
						}

						// Unlike create_note, there is no name-based fallback. Without a valid
						// groupId, Guid.Empty is sent in the update request.
						Guid targetGroupId = Guid.Empty;
						var gidStr = GetStringArg(arguments, "groupId");
						if (!string.IsNullOrWhiteSpace(gidStr) && Guid.TryParse(gidStr, out var parsedGid))
						{
							targetGroupId = parsedGid;
						}

						var isMarkdown = true;
						if (arguments.TryGetValue("isMarkdown", out var mdVal) && mdVal is not null)
						{
							isMarkdown = bool.TryParse(mdVal.ToString(), out var mdBool) && mdBool;
						}

						var updateReq = new UpdateNoteRequest
						{
							GroupId = targetGroupId,
							Title = title,
							Description = content,
							IsMarkdown = isMarkdown
						};

						var updated = await _client.UpdateNoteAsync(noteId, updateReq, cancellationToken);
						return updated.SaveAsJson(JSonHelper.Compact);
					}

				case "delete_note":
					{
						var noteIdStr = GetStringArg(arguments, "noteId");
						if (string.IsNullOrWhiteSpace(noteIdStr) || !Guid.TryParse(noteIdStr, out var noteId))
						{
							return "Error: Valid 'noteId' GUID is required to delete a note.";
						}

						// The client reports the outcome as a bool, so a failed delete yields a
						// message here rather than an exception.
						var success = await _client.DeleteNoteAsync(noteId, cancellationToken);
						return success ? $"Note '{noteId}' successfully deleted." : $"Failed to delete note '{noteId}'.";
					}

				default:
					return $"Unrecognized action '{action}'. Available actions: register, login, ensure_user, list_groups, create_group, list_notes, get_note, create_note, update_note, delete_note.";
			}
		}
		catch (Exception ex)
		{
			// Exceptions thrown during any action in the switch, including a cancellation
			// exception from the token, become an error string that names the action.
			return $"Error performing notebook action '{action}': {ex.Message}";
		}
	}

	/// <summary>
	/// Non-string values are converted with ToString, so a number 42 becomes '42'. Null, empty or
	/// whitespace-only values return null, and anything else is returned trimmed.
	/// </summary>
	private static string? GetStringArg(Dictionary<string, object?> arguments, string key)
	{
		return arguments.TryGetValue(key, out var val) && val is not null && !string.IsNullOrWhiteSpace(val.ToString())
			? val.ToString()!.Trim()
			: null;
	}
}
