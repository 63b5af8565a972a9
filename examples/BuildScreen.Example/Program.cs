// Prints the latest build of every build configuration of a TeamCity server, or of the one given.
// Usage: BuildScreen.Example <domain> <port> <user name> <password> [--ssl] [build configuration id]
using System;
using System.Linq;
using System.Net;
using BuildScreen.Core.TeamCity;

var options = args.Skip(4).ToList();
var useSsl = options.Remove("--ssl");
var typeId = options.FirstOrDefault();
var settings = new ConnectionSettings
{
    Domain = args[0],
    Port = int.Parse(args[1]),
    UserName = args[2],
    Password = args[3],
    UseSsl = useSsl,
    IgnoreInvalidCertificate = useSsl
};

try
{
    using (var client = new RestClient(settings))
    {
        var builds = typeId == null ? client.Builds().ToArray() : new[] { client.BuildByTypeId(typeId) };
        foreach (var build in builds)
        {
            Console.WriteLine("{0} / {1} #{2} {3} ({4}) {5:s} - {6:s}", build.ProjectName, build.TypeName, build.Number, build.Status, build.StatusText, build.StartDate, build.FinishDate);
        }
    }
}
catch (WebException exception) when (exception is RestClientConnectionException || exception is RestClientLoadDocumentException)
{
    Console.WriteLine(exception.Message);
    return 1;
}
return 0;
