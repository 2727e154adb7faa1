// Stand-in server, not the real services: a small ASP.NET Core app that serves, in memory, the routes the
// library's NotebookClient calls (/api/...) and those its TransIP client calls (/v6/...).
// Run it with: dotnet run --project stubs -- --urls http://127.0.0.1:5080

namespace Galvaza.StandIns;

public static class StandInApp
{
    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        app.MapNotebookApi();
        app.MapTransIpApi(Path.Combine(AppContext.BaseDirectory, "transip-account.json"));
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
