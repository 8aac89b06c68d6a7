// Stand-in for the issue tracker's REST API (what BlackTheFall.Jira calls): an HTTP server on 127.0.0.1, on a free
// port, that keeps the issues it is sent with their attachments and answers as the tracker does: 201 with id, key
// and self for a new issue, the list of stored files for attachments; and its error replies (errorMessages/errors):
// 401 without credentials, 400 for a missing project, summary or issue type, 403 for an upload without the XSRF
// header, 404 for an unknown issue. Run on its own, it prints the PlayerPrefs line that points the game at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StandIn
{
    public sealed class JiraServer : IDisposable
    {
        public sealed class Issue
        {
            public string Key;
            public JsonObject Fields;
            public readonly Dictionary<string, byte[]> Attachments = new Dictionary<string, byte[]>();
        }

        readonly WebApplication _app;
        readonly List<Issue> _issues = new List<Issue>();

        public string Url { get; private set; }
        public TextWriter Log;

        public JiraServer()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            _app = builder.Build();
            _app.MapPost("/rest/api/2/issue", Create);
            _app.MapPost("/rest/api/2/issue/{key}/attachments", Attach);
            _app.StartAsync().Wait();
            Url = _app.Urls.First().TrimEnd('/') + "/";
        }

        public List<Issue> Issues
        {
            get { lock (_issues) return new List<Issue>(_issues); }
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
            ((IDisposable)_app).Dispose();
        }

        async Task Create(HttpContext ctx)
        {
            if (!Authorized(ctx))
            {
                await Reply(ctx, 401, Errors("You are not authenticated."));
                return;
            }
            JsonObject fields = null;
            try { fields = (await JsonNode.ParseAsync(ctx.Request.Body))?["fields"] as JsonObject; }
            catch (Exception) { }
            JsonObject errors = new JsonObject();
            // Any project key is accepted here, while the real tracker answers 400 for a project
            // that does not exist.
            if (Text(fields?["project"]?["key"]) == null)
                errors["project"] = "project is required";
            if (Text(fields?["summary"]) == null)
                errors["summary"] = "You must specify a summary of the issue.";
            if (Text(fields?["issuetype"]?["name"]) == null)
                errors["issuetype"] = "issue type is required";
            if (errors.Count > 0)
            {
                await Reply(ctx, 400, new JsonObject { ["errorMessages"] = new JsonArray(), ["errors"] = errors });
                return;
            }
            Issue issue = new Issue { Fields = fields };
            int id;
            lock (_issues)
            {
                id = 10000 + _issues.Count;
                // The number counts issues across all projects, so issues sent for projects A then
                // B get A-1 and B-2; the real tracker numbers each project on its own.
                issue.Key = Text(fields["project"]["key"]) + "-" + (_issues.Count + 1);
                _issues.Add(issue);
            }
            Log?.WriteLine("[tracker] " + issue.Key + " " + fields["issuetype"]["name"] + ": " + fields["summary"]);
            await Reply(ctx, 201, new JsonObject { ["id"] = id.ToString(), ["key"] = issue.Key, ["self"] = Url + "rest/api/2/issue/" + id });
        }

        async Task Attach(HttpContext ctx)
        {
            string key = (string)ctx.Request.RouteValues["key"];
            Issue issue;
            lock (_issues)
                issue = _issues.Find(i => i.Key == key);
            if (!Authorized(ctx))
                await Reply(ctx, 401, Errors("You are not authenticated."));
            else if (ctx.Request.Headers["X-Atlassian-Token"] != "no-check")
                await Reply(ctx, 403, Errors("XSRF check failed"));
            else if (issue == null)
                await Reply(ctx, 404, Errors("Issue does not exist or you do not have permission to see it."));
            else
            {
                JsonArray stored = new JsonArray();
                foreach (IFormFile file in (await ctx.Request.ReadFormAsync()).Files.Where(f => f.Name == "file"))
                {
                    MemoryStream data = new MemoryStream();
                    await file.CopyToAsync(data);
                    lock (_issues)
                        issue.Attachments[file.FileName] = data.ToArray();
                    Log?.WriteLine("[tracker] " + key + " attachment " + file.FileName + " (" + data.Length + " bytes)");
                    // Each item here holds only filename and size; the real tracker's reply items
                    // also carry id, self, mimeType and more.
                    stored.Add(new JsonObject { ["filename"] = file.FileName, ["size"] = data.Length });
                }
                await Reply(ctx, 200, stored);
            }
        }

        static bool Authorized(HttpContext ctx)
        {
            string auth = ctx.Request.Headers.Authorization;
            if (auth == null || !auth.StartsWith("Basic "))
                return false;
            // Any Basic credentials with a non-empty user name pass here, while the real tracker
            // checks them against its users and answers 401 for wrong ones.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).IndexOf(':') > 0; }
            catch (FormatException) { return false; }
        }

        static string Text(JsonNode node)
        {
            string s;
            return node is JsonValue v && v.TryGetValue(out s) && s.Length > 0 ? s : null;
        }

        static JsonObject Errors(string message)
        {
            return new JsonObject { ["errorMessages"] = new JsonArray(message), ["errors"] = new JsonObject() };
        }

        static Task Reply(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(body.ToJsonString());
        }

        static void Main()
        {
            using (JiraServer server = new JiraServer { Log = Console.Out })
            {
                Console.WriteLine("Tracker stand-in at " + server.Url + "; the game's PlayerPrefs.txt line that points at it:");
                Console.WriteLine("s\tBlackTheFall.BugReport.Tracker\t" + server.Url);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
