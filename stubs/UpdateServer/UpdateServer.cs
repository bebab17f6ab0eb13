/*
 * Stand-in for the update server, its announcement service and its download relay. It serves one
 * folder over HTTP: the update document built from <folder>/<software>/<version>/<package>
 * (versions newest first, protocol version = the version's major number, MD5 computed), the
 * announcements of <folder>/announcements.json newest first, the relay configuration built from its
 * own URL, the relay route that serves the file its query names, and every file with Range
 * requests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace UpdateServerStub;

public sealed class UpdateServer : IDisposable
{
    public const string UpdateDocumentPath = "/api/software/versions";
    public const string AnnouncementsPath = "/api/announcements/public/recent";
    public const string RelayPath = "/relay";
    /// <summary>The origin host that the relay fronts.</summary>
    public const string OriginHost = "updates.example";

    private readonly HttpListener listener = new();
    private readonly string folder;

    public UpdateServer(string folder, string url)
    {
        this.folder = Path.GetFullPath(folder);
        BaseUri = new Uri(url.EndsWith('/') ? url : url + "/");
        listener.Prefixes.Add(BaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public Uri BaseUri { get; }

    /// <summary>Each request's path and query, then its Range header, in the order received.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public void Dispose() => listener.Close();

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            Requests.Enqueue(request.Url!.PathAndQuery + " " + request.Headers["Range"]);
            var path = request.Url.AbsolutePath;
            if (path == RelayPath)
            {
                var target = request.QueryString["url"];
                if (target == null)
                {
                    var relay = new Uri(BaseUri, RelayPath.TrimStart('/')).AbsoluteUri;
                    WriteJson(response, new JsonObject
                    {
                        ["version"] = 1,
                        ["enabled"] = true,
                        ["relay"] = relay,
                        ["origin"] = OriginHost,
                        ["relays"] = new JsonArray(relay),
                    });
                    return;
                }
                path = new Uri(target).AbsolutePath;
            }

            if (path == UpdateDocumentPath)
                WriteJson(response, BuildUpdateDocument());
            else if (path == AnnouncementsPath)
                WriteJson(response, BuildAnnouncements());
            else
                ServeFile(Uri.UnescapeDataString(path), request, response);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private JsonObject BuildUpdateDocument()
    {
        var document = new JsonObject();
        foreach (var softwareFolder in Directory.GetDirectories(folder).Order(StringComparer.Ordinal))
        {
            var software = Path.GetFileName(softwareFolder);
            var versions = new JsonArray();
            foreach (var versionFolder in Directory.GetDirectories(softwareFolder)
                .OrderByDescending(path => Version.TryParse(Path.GetFileName(path), out var parsed) ? parsed : new Version())
                .ThenByDescending(path => path, StringComparer.Ordinal))
            {
                var package = Directory.GetFiles(versionFolder).Order(StringComparer.Ordinal).FirstOrDefault();
                if (package == null)
                    continue;
                var version = Path.GetFileName(versionFolder);
                var fileName = Path.GetFileName(package);
                versions.Add(new JsonObject
                {
                    ["version"] = version,
                    ["protocolVersion"] = Version.TryParse(version, out var parsed) ? parsed.Major : 0,
                    ["package"] = new JsonObject
                    {
                        ["path"] = $"{software}/{version}/{fileName}",
                        ["md5"] = Md5(File.ReadAllBytes(package)),
                        ["filename"] = fileName,
                    },
                    ["releaseDate"] = File.GetLastWriteTimeUtc(package).ToString("O"),
                });
            }
            document[software] = new JsonObject { ["versions"] = versions };
        }
        return document;
    }

    private JsonObject BuildAnnouncements()
    {
        var file = Path.Combine(folder, "announcements.json");
        var items = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsArray() : new JsonArray();
        var newestFirst = items
            .OrderByDescending(item => DateTimeOffset.Parse((string)item!["publishedAt"]!, System.Globalization.CultureInfo.InvariantCulture))
            .Select(item => item!.DeepClone());
        return new JsonObject
        {
            ["success"] = true,
            ["data"] = new JsonObject { ["announcements"] = new JsonArray([.. newestFirst]) },
        };
    }

    private void ServeFile(string path, HttpListenerRequest request, HttpListenerResponse response)
    {
        var file = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }

        var bytes = File.ReadAllBytes(file);
        response.AddHeader("ETag", "\"" + Md5(bytes) + "\"");
        response.AddHeader("Accept-Ranges", "bytes");
        long from = 0, to = bytes.Length - 1;
        var range = request.Headers["Range"];
        if (range != null)
        {
            if (!TryParseRange(range, bytes.Length, out from, out to))
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{bytes.Length}");
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{bytes.Length}");
        }
        response.ContentLength64 = to - from + 1;
        response.OutputStream.Write(bytes, (int)from, (int)(to - from + 1));
    }

    /// <summary>One range of the forms "bytes=N-", "bytes=N-M" and "bytes=-S".</summary>
    private static bool TryParseRange(string header, long length, out long from, out long to)
    {
        from = 0;
        to = length - 1;
        if (!header.StartsWith("bytes=", StringComparison.Ordinal) || header.Contains(','))
            return false;
        var parts = header[6..].Split('-');
        if (parts.Length != 2)
            return false;
        if (parts[0].Length == 0)
        {
            if (!long.TryParse(parts[1], out var suffix) || suffix <= 0)
                return false;
            from = Math.Max(0, length - suffix);
            return length > 0;
        }
        if (!long.TryParse(parts[0], out from) || from >= length)
            return false;
        if (parts[1].Length > 0 && (!long.TryParse(parts[1], out to) || to < from))
            return false;
        to = Math.Min(to, length - 1);
        return true;
    }

    private static void WriteJson(HttpListenerResponse response, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
}
