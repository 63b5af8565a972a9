// Stand-in for a TeamCity server: the part of its REST API that RestClient reads, answered from a data file.
// Usage: dotnet run --project stubs/TeamCity -- <data.xml> <user name> <password> <HTTP port> <HTTPS port>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

var data = XDocument.Load(args[0]).Root;
var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
// The HTTPS port presents a self-signed certificate for localhost, created anew at each start, so
// a client must be told to accept an untrusted certificate; a real TeamCity server presents
// whatever certificate it was configured with.
var certificate = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(IPAddress.Loopback, int.Parse(args[3]));
    options.Listen(IPAddress.Loopback, int.Parse(args[4]), listen => listen.UseHttps(certificate));
});
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != authorization)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"TeamCity\"";
        return;
    }
    await next();
});

IResult Xml(XElement element) => element == null ? Results.NotFound() : Results.Content(element.ToString(), "application/xml");
XElement BuildType(XElement type) => new XElement("buildType", type.Attributes());
XElement Find(string name, string id) => data.Descendants(name).FirstOrDefault(element => (string)element.Attribute("id") == id);

app.MapGet("/httpAuth/app/rest/", () => "TeamCity stand-in");
app.MapGet("/httpAuth/app/rest/buildTypes/", () => Xml(new XElement("buildTypes", data.Elements("buildType").Select(BuildType))));
app.MapGet("/httpAuth/app/rest/buildTypes/id:{id}/builds/", (string id, int? count) => Xml(Find("buildType", id) is XElement type
    ? new XElement("builds", type.Elements("build").OrderByDescending(build => (int)build.Attribute("id")).Take(count ?? int.MaxValue).Select(build => new XElement("build", build.Attributes())))
    : null));
app.MapGet("/httpAuth/app/rest/builds/id:{id}", (string id) => Xml(Find("build", id) is XElement build
    ? new XElement("build", build.Attributes(), build.Elements(), BuildType(build.Parent))
    : null));
app.Run();
