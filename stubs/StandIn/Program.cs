// Stand-in for the launcher's outside services, which can't be had here:
//   serve WWW CERT KEY       the download service https://downloads.launcher.example/ and the site
//                            https://zenvebex.example, one HTTPS server on 127.0.0.1:443 for both
//                            names, serving WWW with byte ranges and /api/status;
//   game [--local]           the game server: echoes on 12660 and 11780, and on 2106 and 7777
//                            with --local;
//   publish DIR WWW VERSION  the release publishing: signs DIR as WWW/releases/current.json and
//                            writes its objects;
//   publish-launcher FILE WWW VERSION  the launcher update feed WWW/launcher/current.json.
// Signing uses release-private-key.xml beside this folder, the private half of the launcher's
// release-key.xml.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

switch (args.FirstOrDefault())
{
    case "serve": Serve(args[1], args[2], args[3]); break;
    case "game": await Game(args.Contains("--local")); break;
    case "publish": Publish(args[1], args[2], args[3]); break;
    case "publish-launcher": PublishLauncher(args[1], args[2], args[3]); break;
    default: Console.Error.WriteLine("usage: serve WWW CERT KEY | game [--local] | publish DIR WWW VERSION | publish-launcher FILE WWW VERSION"); return 2;
}
return 0;

static void Serve(string root, string certificate, string key)
{
    var builder = WebApplication.CreateBuilder();
    var pem = X509Certificate2.CreateFromPemFile(certificate, key);
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(pem)));
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    var app = builder.Build();
    // The status follows whether the game server's public ports accept a connection now.
    app.MapGet("/api/status", () => new { login = Accepts(12660), world = Accepts(11780) });
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
        ServeUnknownFileTypes = true,
        DefaultContentType = "application/octet-stream"
    });
    app.Run();
}

static bool Accepts(int port)
{
    try { using var client = new TcpClient(); return client.ConnectAsync("game.zenvebex.example", port).Wait(1500); }
    catch (Exception) { return false; }
}

static async Task Game(bool local)
{
    var ports = local ? new[] { 12660, 11780, 2106, 7777 } : new[] { 12660, 11780 };
    await Task.WhenAll(ports.Select(async port =>
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream()); });
        }
    }));
}

static void Publish(string folder, string root, string version)
{
    folder = Path.GetFullPath(folder);
    var files = new List<object>();
    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal))
    {
        var path = Path.GetRelativePath(folder, file).Replace('\\', '/');
        var content = File.ReadAllBytes(file);
        // An entry is sent gzip when that makes it smaller, raw otherwise.
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, true)) gzip.Write(content);
        var gzipped = content.Length > 0 && packed.Length < content.Length;
        var hash = Convert.ToHexStringLower(SHA256.HashData(content));
        var wire = gzipped ? packed.ToArray() : content;
        WriteObject(root, hash + (gzipped ? ".gz" : ""), wire);
        files.Add(new { path, size = content.LongLength, wireSize = wire.LongLength, sha256 = hash, encoding = gzipped ? "gzip" : "raw", preserve = path.Equals("system/user.ini", StringComparison.OrdinalIgnoreCase) });
    }
    WriteSigned(Path.Combine(root, "releases", "current.json"), new { schema = 1, version, files });
}

static void PublishLauncher(string file, string root, string version)
{
    var content = File.ReadAllBytes(file);
    var hash = Convert.ToHexStringLower(SHA256.HashData(content));
    WriteObject(root, hash, content);
    WriteSigned(Path.Combine(root, "launcher", "current.json"), new { schema = 1, version, size = content.LongLength, sha256 = hash });
}

static void WriteObject(string root, string name, byte[] content)
{
    var target = Path.Combine(root, "objects", name.Substring(0, 2), name);
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.WriteAllBytes(target, content);
}

static void WriteSigned(string target, object manifest)
{
    var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
    using var rsa = RSA.Create();
    rsa.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-private-key.xml")));
    var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.WriteAllText(target, JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }), new UTF8Encoding(false));
}
