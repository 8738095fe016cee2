// Stand-in for the back-office server the middleware syncs with: a small HTTP server on 127.0.0.1
// that answers a GET with the file placed in its data folder under the request's path (or that
// path plus ".json"), and stores the body of every POST under data/posted/.
//   dotnet run --project stubs/BackOffice -- PORT DATA_FOLDER
using System;
using System.IO;
using System.Net;

var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var data = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Back office stand-in on http://127.0.0.1:{port}/ serving {data}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
    var response = context.Response;
    try
    {
        if (request.HttpMethod == "POST")
        {
            var folder = Path.Combine(data, "posted");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"{path.Replace('/', '_')}-{DateTime.Now:yyyyMMddHHmmssfff}.json");
            using (var body = File.Create(file))
                request.InputStream.CopyTo(body);
            response.ContentType = "application/json";
            using var writer = new StreamWriter(response.OutputStream);
            writer.Write("{}");
        }
        else
        {
            var file = Path.Combine(data, path);
            if (!File.Exists(file))
                file += ".json";
            if (File.Exists(file))
            {
                response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
                using var source = File.OpenRead(file);
                source.CopyTo(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {response.StatusCode}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} failed: {ex.Message}");
        response.StatusCode = 500;
    }
    response.Close();
}
