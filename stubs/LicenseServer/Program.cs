// Stand-in for the licence server, which cannot be reached from here. It listens on the loopback
// prefix given as its argument and refuses every activation: no valid licence can be made.
using System.Net;
using System.Text;
using System.Text.Json;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
listener.Start();
Console.WriteLine($"License server stand-in listening on {prefix}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    object reply;
    if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/api/license/activate")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string key = "";
        try
        {
            using var doc = JsonDocument.Parse(reader.ReadToEnd());
            key = doc.RootElement.GetProperty("LicenseKey").GetString() ?? "";
            Console.WriteLine($"activate {key} from {doc.RootElement.GetProperty("MachineName").GetString()} ({doc.RootElement.GetProperty("HwId").GetString()})");
        }
        catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
        {
            context.Response.StatusCode = 400;
        }
        reply = new { success = false, message = $"License key '{key}' is not valid" };
    }
    else
    {
        context.Response.StatusCode = 404;
        reply = new { success = false, message = "Not found" };
    }

    var body = JsonSerializer.SerializeToUtf8Bytes(reply);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
