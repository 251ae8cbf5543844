// Stand-in host for what the Integrator talks to and this machine can't have: the JalbeZo web server's
// internal API, the PMS REST APIs, AWS SQS (all on one HTTP port) and the hotel's MikroTik router
// (a RouterOS API listener). Every address is 127.0.0.1. Settings: --urls (HTTP, default
// http://127.0.0.1:5080), --companies (JSON file of companies to load), --mikrotik-port (default 8728),
// --mikrotik-user / --mikrotik-password (the router's login, default admin / admin).
namespace JalbeZo.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = StubHost.Build(args);
            app.Run();
        }
    }

    public static class StubHost
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            var app = builder.Build();
            app.MapWebServer(app.Configuration["companies"]);
            app.MapPmsApis();
            app.MapSqs();
            app.MapMikrotikRouter(
                int.Parse(app.Configuration["mikrotik-port"] ?? "8728"),
                app.Configuration["mikrotik-user"] ?? "admin",
                app.Configuration["mikrotik-password"] ?? "admin");
            return app;
        }
    }
}
