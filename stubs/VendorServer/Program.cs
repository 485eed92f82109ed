// Stand-in for the vendor's version server: answers GET /api/version?modelName=X&scope=N with the
// entries of a data file for that model and scope (scope 0 firmware, 1 the tool itself), and serves
// the files of a folder under /files/ for the entries' fileUrl downloads. It listens on 127.0.0.1.
// Usage: VendorServer [--port 5080] [--data versions.json] [--files files]
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>
{
    ["--port"] = "5080",
    ["--data"] = Path.Combine(AppContext.BaseDirectory, "versions.json"),
    ["--files"] = Path.Combine(AppContext.BaseDirectory, "files")
};
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

var prefix = $"http://127.0.0.1:{options["--port"]}/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Vendor server stand-in on {prefix}, data {options["--data"]}, files {options["--files"]}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    Console.WriteLine($"{request.HttpMethod} {request.Url}");
    try
    {
        var path = request.Url!.AbsolutePath;
        if (path == "/api/version")
        {
            await Answer(response, "application/json", VersionList(request.QueryString["modelName"], request.QueryString["scope"]));
        }
        else if (path.StartsWith("/files/") && File.Exists(Path.Combine(options["--files"], Path.GetFileName(path))))
        {
            await Answer(response, "application/octet-stream", File.ReadAllBytes(Path.Combine(options["--files"], Path.GetFileName(path))));
        }
        else
        {
            response.StatusCode = 404;
            response.Close();
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
        response.StatusCode = 500;
        response.Close();
    }
}

// The data file is read on each request, so it can be edited while the server runs. A relative
// fileUrl is made absolute against this server. Code 0 with the entries, or 1 when there are none.
byte[] VersionList(string? modelName, string? scope)
{
    var entries = JsonNode.Parse(File.ReadAllText(options["--data"]))!.AsArray()
        .Where(e => (string?)e!["modelName"] == modelName && e!["scope"]!.ToString() == scope)
        .Select(e => e!.DeepClone())
        .ToList();
    foreach (var entry in entries)
    {
        entry!["fileUrl"] = new Uri(new Uri(prefix), (string?)entry["fileUrl"] ?? "").ToString();
    }
    var answer = new JsonObject
    {
        ["status"] = entries.Count > 0,
        ["msg"] = entries.Count > 0 ? "success" : "No version found",
        ["Code"] = entries.Count > 0 ? 0 : 1,
        ["data"] = new JsonArray(entries.ToArray())
    };
    return JsonSerializer.SerializeToUtf8Bytes(answer);
}

static async Task Answer(HttpListenerResponse response, string contentType, byte[] body)
{
    response.ContentType = contentType;
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
