// Stand-in for the Notebook web API, not the real service: users with passwords, tokens that expire,
// and groups and notes kept per user, all in memory.

using Galvaza.Shared.Notebook.Models;

namespace Galvaza.StandIns;

public static class NotebookApi
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    public static void MapNotebookApi(this WebApplication app)
    {
        var gate = new object();
        var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, (string User, DateTime ExpiresAt)>();
        var groups = new List<(string Owner, NoteGroup Group)>();
        var notes = new List<(string Owner, Note Note)>();

        AuthResponse Issue(string user)
        {
            var auth = new AuthResponse(Guid.NewGuid().ToString("N"), DateTime.UtcNow + TokenLifetime);
            tokens[auth.Token] = (user, auth.ExpiresAt);
            return auth;
        }

        app.MapPost("/api/auth/register", (LoginRequest request) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
                    return Results.BadRequest();
                if (!passwords.TryAdd(request.Username, request.Password))
                    return Results.Conflict();
                return Results.Ok(Issue(request.Username));
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest request) =>
        {
            lock (gate)
            {
                return passwords.TryGetValue(request.Username, out var password) && password == request.Password
                    ? Results.Ok(Issue(request.Username))
                    : Results.Unauthorized();
            }
        });

        // Every other route needs a valid, unexpired Bearer token; the user it names is the owner of what the route touches.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (gate)
            {
                if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header["Bearer ".Length..], out var token) || token.ExpiresAt < DateTime.UtcNow)
                    return Results.Unauthorized();
                context.HttpContext.Items["user"] = token.User;
            }
            return await next(context);
        });
        static string User(HttpContext http) => (string)http.Items["user"]!;

        api.MapGet("/groups", (HttpContext http) =>
        {
            lock (gate) return Results.Ok(groups.Where(g => g.Owner == User(http)).Select(g => g.Group).ToList());
        });

        api.MapPost("/groups", (HttpContext http, CreateGroupRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest();
            var group = new NoteGroup(Guid.NewGuid(), request.Name, request.Description);
            lock (gate) groups.Add((User(http), group));
            return Results.Ok(group);
        });

        api.MapGet("/notes", (HttpContext http, Guid? groupId) =>
        {
            lock (gate) return Results.Ok(notes.Where(n => n.Owner == User(http) && (groupId == null || n.Note.GroupId == groupId)).Select(n => n.Note).ToList());
        });

        api.MapGet("/notes/{id:guid}", (HttpContext http, Guid id) =>
        {
            lock (gate)
            {
                var found = notes.FirstOrDefault(n => n.Owner == User(http) && n.Note.Id == id);
                return found.Note is null ? Results.NotFound() : Results.Ok(found.Note);
            }
        });

        api.MapPost("/notes", (HttpContext http, CreateNoteRequest request) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(request.Title) || !groups.Any(g => g.Owner == User(http) && g.Group.Id == request.GroupId))
                    return Results.BadRequest();
                var now = DateTime.UtcNow;
                var note = new Note(Guid.NewGuid(), request.GroupId, request.Title, request.Description, request.IsMarkdown, now, now);
                notes.Add((User(http), note));
                return Results.Ok(note);
            }
        });

        api.MapPut("/notes/{id:guid}", (HttpContext http, Guid id, UpdateNoteRequest request) =>
        {
            lock (gate)
            {
                int index = notes.FindIndex(n => n.Owner == User(http) && n.Note.Id == id);
                if (index < 0)
                    return Results.NotFound();
                Guid groupId = request.GroupId == Guid.Empty ? notes[index].Note.GroupId : request.GroupId;
                if (string.IsNullOrWhiteSpace(request.Title) || !groups.Any(g => g.Owner == User(http) && g.Group.Id == groupId))
                    return Results.BadRequest();
                var note = notes[index].Note with { GroupId = groupId, Title = request.Title, Description = request.Description, IsMarkdown = request.IsMarkdown, UpdatedAt = DateTime.UtcNow };
                notes[index] = (User(http), note);
                return Results.Ok(note);
            }
        });

        api.MapDelete("/notes/{id:guid}", (HttpContext http, Guid id) =>
        {
            lock (gate) return notes.RemoveAll(n => n.Owner == User(http) && n.Note.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });
    }
}
