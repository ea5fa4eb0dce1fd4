// Stand-in server for the hosts this machine lacks, on one port:
// - a replacement for GitLab's REST API v4 (what stubs/NGitLab calls), answering from gitlab.json and
//   building each job's artifacts zip from its folder under artifacts/;
// - a replacement for the product portal, answering from products.json;
// - a plain stand-in for the Docker engine's API: no container runs, state is kept in memory.
// The data folder is the setting DataFolder (default: the copy of stubs/data beside the program).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateSlimBuilder(args);
var dataFolder = Path.GetFullPath(builder.Configuration["DataFolder"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
// The engine's API names its fields in PascalCase; the GitLab routes pass their own snake_case options.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var snakeCase = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var gitLab = JsonSerializer.Deserialize<GitLabData>(File.ReadAllText(Path.Combine(dataFolder, "gitlab.json")), snakeCase)!;
var products = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "products.json")))!.AsArray();
var images = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "images.json")))!;

// GitLab: every route needs the token of a known user.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/v4"))
    {
        var user = gitLab.Users.FirstOrDefault(u => u.Token == context.Request.Headers["PRIVATE-TOKEN"].ToString());
        if (user is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { message = "401 Unauthorized" });
            return;
        }

        context.Items["user"] = user;
    }

    await next();
});

var api = app.MapGroup("/api/v4");

api.MapGet("/user", (HttpContext context) =>
{
    var user = (GitLabUser)context.Items["user"]!;
    return Results.Json(new { user.Username, user.Name }, snakeCase);
});

api.MapGet("/projects/{id}/repository/branches", (string id, string? search) =>
    FindProject(id) is { } project
        ? Results.Json(project.Branches
            .Where(b => string.IsNullOrEmpty(search) || b.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(b => new { b.Name, Commit = new { Id = b.Commit } }), snakeCase)
        : ProjectNotFound());

api.MapGet("/projects/{id}/pipelines", (string id, string? status, [FromQuery(Name = "ref")] string? reference,
    [FromQuery(Name = "per_page")] int? perPage, string? sort) =>
{
    if (FindProject(id) is not { } project)
        return ProjectNotFound();

    var pipelines = project.Pipelines
        .Where(p => status is null || p.Status == status)
        .Where(p => reference is null || p.Ref == reference);
    pipelines = sort == "asc" ? pipelines.OrderBy(p => p.Id) : pipelines.OrderByDescending(p => p.Id);

    return Results.Json(pipelines.Take(perPage ?? 20).Select(p => new { p.Id, p.Ref, p.Status, p.CreatedAt }), snakeCase);
});

api.MapGet("/projects/{id}/pipelines/{pipelineId:long}/jobs", (string id, long pipelineId) =>
    FindProject(id)?.Pipelines.FirstOrDefault(p => p.Id == pipelineId) is { } pipeline
        ? Results.Json(pipeline.Jobs.Select(job => new
        {
            job.Id,
            job.Name,
            pipeline.Status,
            Artifacts = job.Artifacts is null ? [] : new[] { new { FileType = "archive", Filename = "artifacts.zip" } }
        }), snakeCase)
        : Results.NotFound(new { message = "404 Not found" }));

api.MapGet("/projects/{id}/jobs/{jobId:long}/artifacts", (string id, long jobId) =>
{
    var job = FindProject(id)?.Pipelines.SelectMany(p => p.Jobs).FirstOrDefault(j => j.Id == jobId);
    if (job?.Artifacts is null)
        return Results.NotFound(new { message = "404 Not found" });

    using var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(Path.Combine(dataFolder, "artifacts", job.Artifacts), zip);
    return Results.File(zip.ToArray(), "application/zip", "artifacts.zip");
});

// Product portal.
app.MapGet("/deploy/api/products", () => Results.Text(products.ToJsonString(), "application/json"));

app.MapGet("/deploy/api/products/{key}", (string key) =>
    products.FirstOrDefault(p => string.Equals((string?)p!["key"], key, StringComparison.OrdinalIgnoreCase)) is { } product
        ? Results.Text(product.ToJsonString(), "application/json")
        : Results.NotFound());

// Docker engine.
var pulledImages = new Dictionary<string, JsonNode?>();
var containers = new List<Container>();

app.MapPost("/images/create", (string fromImage, string? tag, HttpRequest request) =>
{
    var image = fromImage + ":" + (tag ?? "latest");
    if (images[image] is null)
        return Results.NotFound(new { message = $"pull access denied for {fromImage}: manifest unknown" });

    // The registry takes a GitLab user's token; as the engine does once the pull has begun, a refusal
    // comes inside the 200 stream, and an image pulled before stays.
    var auth = DecodeRegistryAuth(request.Headers["X-Registry-Auth"].ToString());
    if (!gitLab.Users.Any(u => u.Token == (string?)auth?["password"]))
        return Results.Text(JsonSerializer.Serialize(new { errorDetail = new { message = "unauthorized: HTTP Basic: Access denied" }, error = "unauthorized: HTTP Basic: Access denied" }) + "\n", "application/json");

    lock (containers)
        pulledImages[image] = auth;
    return Results.Text(JsonSerializer.Serialize(new { status = "Downloaded newer image for " + image }) + "\n", "application/json");
});

// Also answers, beside the engine's fields, with the registry auth the image was pulled with.
app.MapGet("/images/{**name}", (string name) =>
{
    var image = name.EndsWith("/json", StringComparison.Ordinal) ? name[..^"/json".Length] : name;
    lock (containers)
    {
        if (!pulledImages.TryGetValue(image, out var auth))
            return Results.NotFound(new { message = "No such image: " + image });

        var exposedPorts = new JsonObject();
        foreach (var port in images[image]!["exposedPorts"]!.AsArray())
            exposedPorts[(string)port!] = new JsonObject();

        return Results.Json(new { Id = image, RepoTags = new[] { image }, Config = new { ExposedPorts = exposedPorts }, RegistryAuth = auth?.DeepClone() });
    }
});

// Also answers, beside the engine's fields, with the body each container was created with (Create).
app.MapGet("/containers/json", (string? all) =>
{
    lock (containers)
        return Results.Json(containers
            .Where(c => Flag(all) || c.State == "running")
            .Select(c => new { c.Id, Names = new[] { "/" + c.Name }, c.Image, c.State, Create = c.Create.DeepClone() }));
});

app.MapPost("/containers/create", async (string name, HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var image = (string)body["Image"]!;
    lock (containers)
    {
        if (!pulledImages.ContainsKey(image))
            return Results.NotFound(new { message = "No such image: " + image });
        if (containers.Any(c => c.Name == name))
            return Results.Conflict(new { message = $"Conflict. The container name \"/{name}\" is already in use." });

        var container = new Container(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), name, image, body);
        containers.Add(container);
        return Results.Json(new { container.Id, Warnings = Array.Empty<string>() }, statusCode: StatusCodes.Status201Created);
    }
});

foreach (var action in new[] { "start", "stop", "restart" })
app.MapPost("/containers/{id}/" + action, (string id) =>
{
    lock (containers)
    {
        if (containers.Find(c => c.Id == id) is not { } container)
            return ContainerNotFound(id);

        var state = action == "stop" ? "exited" : "running";
        if (action != "restart" && container.State == state)
            return Results.StatusCode(StatusCodes.Status304NotModified);

        container.State = state;
        return Results.NoContent();
    }
});

app.MapDelete("/containers/{id}", (string id, string? force) =>
{
    lock (containers)
    {
        if (containers.Find(c => c.Id == id) is not { } container)
            return ContainerNotFound(id);
        if (container.State == "running" && !Flag(force))
            return Results.Conflict(new { message = "You cannot remove a running container. Stop the container before attempting removal or force remove." });

        containers.Remove(container);
        return Results.NoContent();
    }
});

app.Run();

GitLabProjectData? FindProject(string id)
{
    var idOrPath = Uri.UnescapeDataString(id);
    return gitLab.Projects.FirstOrDefault(p => p.Id == idOrPath || p.Path == idOrPath);
}

// The engine's API takes "1" or "true" for a flag.
static bool Flag(string? value) => value is "1" or "true";

static IResult ProjectNotFound() => Results.NotFound(new { message = "404 Project Not Found" });

static IResult ContainerNotFound(string id) => Results.NotFound(new { message = "No such container: " + id });

// X-Registry-Auth is base64url-encoded JSON.
static JsonNode? DecodeRegistryAuth(string header)
{
    if (string.IsNullOrEmpty(header))
        return null;

    var base64 = header.Replace('-', '+').Replace('_', '/');
    return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='))));
}

record GitLabData(List<GitLabUser> Users, List<GitLabProjectData> Projects);

record GitLabUser(string Token, string Username, string Name);

record GitLabProjectData(string Id, string Path, List<BranchData> Branches, List<PipelineData> Pipelines);

record BranchData(string Name, string Commit);

record PipelineData(long Id, string Ref, string Status, DateTime CreatedAt, List<JobData> Jobs);

record JobData(long Id, string Name, string? Artifacts);

sealed class Container(string id, string name, string image, JsonNode create)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Image { get; } = image;
    public string State { get; set; } = "created";
    public JsonNode Create { get; } = create;
}
