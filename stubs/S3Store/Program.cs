// Stand-in for S3: keeps each PUT body under parts/ and answers 200 with its ETag, the quoted MD5 of the body.
using System.Security.Cryptography;

var app = WebApplication.Create(args);
app.MapPut("/{**path}", async (HttpContext context) =>
{
    var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    Directory.CreateDirectory("parts");
    var name = Uri.EscapeDataString(context.Request.Path + context.Request.QueryString);
    await File.WriteAllBytesAsync(Path.Combine("parts", name), body.ToArray());
    context.Response.Headers.ETag = $"\"{Convert.ToHexStringLower(MD5.HashData(body.ToArray()))}\"";
});
app.Run();
