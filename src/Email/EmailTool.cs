/*
 * Sends one e-mail over SMTP or lists saved SMTP profiles. Recipients are gathered first. Host,
 * port and credentials are then filled from the arguments, from a saved profile named by
 * connectionName and finally from prompts, in that order. The resolved details are saved to
 * settings before sending, and the returned profile's name appears in both the success and the
 * error message, with send failures caught and returned as text.
 */
using System.Net;
using System.Net.Mail;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Tools.Settings;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Tools.Email;

/// <summary>
/// Sends e-mail over SMTP, by connection details or by a saved connection profile.
/// Requests a missing host or credentials interactively if needed.
/// </summary>
public sealed class EmailTool : IAiTool
{
    private readonly IUserCallbackHandler? _userCallbackHandler;

    public EmailTool(IUserCallbackHandler? userCallbackHandler = null)
    {
        _userCallbackHandler = userCallbackHandler;
    }

    public string Name => "email_sender";

    public string Description => "Sends an e-mail over SMTP (plain text or HTML) to one or more recipients. Connections are saved by name; a missing host or credentials are requested from the user.";

    public string Group => "Email";

    public JsonObject ParametersSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["action"] = new JsonObject { ["type"] = "string", ["description"] = "Operation: 'send' (default) or 'list_saved_connections'." },
            ["connectionName"] = new JsonObject { ["type"] = "string", ["description"] = "Name of a saved SMTP connection profile, or custom name to save this SMTP connection under." },
            ["host"] = new JsonObject { ["type"] = "string", ["description"] = "SMTP server host." },
            ["port"] = new JsonObject { ["type"] = "integer", ["description"] = "SMTP port (default 587)." },
            ["username"] = new JsonObject { ["type"] = "string", ["description"] = "SMTP user name." },
            ["password"] = new JsonObject { ["type"] = "string", ["description"] = "SMTP password." },
            ["enableSsl"] = new JsonObject { ["type"] = "boolean", ["description"] = "Use SSL/TLS (default true)." },
            ["from"] = new JsonObject { ["type"] = "string", ["description"] = "Sender address (defaults to the user name)." },
            ["to"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Recipient address(es): one, a comma-separated list, or an array." },
            ["subject"] = new JsonObject { ["type"] = "string", ["description"] = "Subject line." },
            ["body"] = new JsonObject { ["type"] = "string", ["description"] = "Message body." },
            ["isHtml"] = new JsonObject { ["type"] = "boolean", ["description"] = "Set to true when the body is HTML." }
        },
        ["required"] = new JsonArray { "to", "subject", "body" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
    {
        // With a blank or missing action, the tool sends.
        string action = arguments.TryGetValue("action", out object? aObj) && aObj is string aStr && !string.IsNullOrWhiteSpace(aStr)
            ? aStr.Trim().ToLowerInvariant() : "send";

        GalvazaAiToolsSettings settings = GalvazaAiToolsSettings.Load();

        if (action == "list_saved_connections")
        {
            List<ToolConnectionProfile> email = settings.Connections.Values.Where(c => string.Equals(c.Type, "Email", StringComparison.OrdinalIgnoreCase)).ToList();
            return JSonHelper.SaveAsJson(email.Select(c => new { Name = c.Name, Host = c.Host, Port = c.Port, Username = c.Username }).ToList(), JSonHelper.Compact);
        }
        if (action != "send")
            return $"Unrecognized action '{action}'. Available: send, list_saved_connections.";

        var recipients = new List<string>();
        if (arguments.TryGetValue("to", out object? toObj))
        {
            // A string is split on commas and semicolons, a JsonArray is taken item by item, and
            // any other object enumerable likewise. Any other value yields no recipients and hence
            // the error below; a string with two comma-separated entries gives two recipients.
            IEnumerable<object?> items = toObj switch
            {
                string text => text.Split(',', ';'),
                JsonArray array => (IEnumerable<object?>)array,
                IEnumerable<object> enumerable => enumerable,
                _ => Array.Empty<object>()
            };
            // Each item's text is trimmed and blank entries are dropped, so a trailing comma adds
            // nothing.
            recipients.AddRange(items.Select(i => i?.ToString()?.Trim()).Where(i => !string.IsNullOrWhiteSpace(i))!);
        }
        if (recipients.Count == 0)
            return "Error: Missing required argument 'to'.";

        string? connName = ToolInput.GetString(arguments, "connectionName");
        string host = ToolInput.GetString(arguments, "host") ?? string.Empty;
        string? username = ToolInput.GetString(arguments, "username");
        string? password = ToolInput.GetString(arguments, "password");
        int port = 587;
        // The port must parse from the value's text and be positive; "0" or "abc" leaves 587.
        if (arguments.TryGetValue("port", out object? pObj) && pObj != null && int.TryParse(pObj.ToString(), out int parsedP) && parsedP > 0)
            port = parsedP;

        if (!string.IsNullOrWhiteSpace(connName) && settings.TryGetConnection(connName, out ToolConnectionProfile? saved) && saved != null)
        {
            // The host is replaced when blank, but user name and password use ??=, so an empty
            // string passed as an argument is kept instead of being taken from the profile.
            if (string.IsNullOrWhiteSpace(host)) host = saved.Host;
            username ??= saved.Username;
            password ??= saved.Password;
            // The saved port is used only when the arguments carry no "port" key at all; a "port"
            // that failed to parse still keeps it out, leaving 587.
            if (!arguments.ContainsKey("port") && saved.Port > 0) port = saved.Port;
        }

        // Interactive prompting; user name and password may stay empty for a server that needs no login.
        if (string.IsNullOrWhiteSpace(host))
            host = await _userCallbackHandler.PromptAsync("SMTP Host", "Please enter the SMTP Host for sending e-mail:", cancellationToken);
        if (string.IsNullOrWhiteSpace(host))
            return "Error: Missing required SMTP host.";
        // A null user name is asked for; an empty answer means no login, and then no password is
        // asked for.
        username ??= await _userCallbackHandler.PromptAsync("SMTP Username", "Please enter the SMTP Username (empty for none):", cancellationToken);
        if (!string.IsNullOrEmpty(username))
            password ??= await _userCallbackHandler.PromptAsync("SMTP Password", "Please enter the SMTP Password:", cancellationToken);

        // Saved before sending, so the profile is stored even when the send then fails.
        ToolConnectionProfile activeProfile = settings.SaveConnection(connName, "Email", new ToolConnectionProfile
        {
            Host = host,
            Port = port,
            Username = username,
            Password = password ?? string.Empty
        });

        // SSL stays on unless enableSsl parses as false: "false" turns it off, while "no" or a
        // missing value leaves it on.
        bool enableSsl = !arguments.TryGetValue("enableSsl", out object? sObj) || sObj == null || !bool.TryParse(sObj.ToString(), out bool parsedS) || parsedS;
        // The body is HTML only when isHtml parses as true; anything else sends plain text.
        bool isHtml = arguments.TryGetValue("isHtml", out object? hObj) && hObj != null && bool.TryParse(hObj.ToString(), out bool parsedH) && parsedH;

        try
        {
            // MailAddress is built inside the try, so a malformed sender address comes back as a
            // send error message instead of an exception.
            using var message = new MailMessage
            {
                From = new MailAddress(ToolInput.GetString(arguments, "from") ?? username),
                Subject = ToolInput.GetString(arguments, "subject") ?? string.Empty,
                Body = arguments.TryGetValue("body", out object? bObj) && bObj != null ? bObj.ToString() : string.Empty,
                IsBodyHtml = isHtml
            };
            recipients.ForEach(message.To.Add);

            using var smtp = new SmtpClient(host, port) { EnableSsl = enableSsl };
            // Without a user name, no credentials are set and the server is contacted without a
            // login.
            if (!string.IsNullOrEmpty(username))
                smtp.Credentials = new NetworkCredential(username, password);
            await smtp.SendMailAsync(message, cancellationToken);
            return $"E-mail '{message.Subject}' sent to {string.Join(", ", recipients)} via '{activeProfile.Name}' ({host}:{port}).";
        }
        catch (Exception ex)
        {
            return $"Error sending e-mail via '{activeProfile.Name}' ({host}:{port}): {ex.Message}";
        }
    }
}
