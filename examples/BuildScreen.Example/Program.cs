// Prints the latest build of every build configuration of a TeamCity server, or of the one given.
// Usage: BuildScreen.Example <domain> <port> <user name> <password> [--ssl] [--ignore-invalid-certificate] [build configuration id]
using System;
using System.Linq;
using System.Net;
using BuildScreen.Core.TeamCity;

// Remove takes a flag out wherever it appears and gives true only if it was there, so the first
// argument left is the configuration id.
var options = args.Skip(4).ToList();
var useSsl = options.Remove("--ssl");
var ignoreInvalidCertificate = options.Remove("--ignore-invalid-certificate");
var typeId = options.FirstOrDefault();
var settings = new ConnectionSettings
{
    Domain = args[0],
    Port = int.Parse(args[1]),
    UserName = args[2],
    Password = args[3],
    UseSsl = useSsl,
    IgnoreInvalidCertificate = ignoreInvalidCertificate
};

try
{
    using (var client = new RestClient(settings))
    {
        // A configuration without builds gives null, and it is dropped so nothing is printed for
        // it.
        var builds = typeId == null ? client.Builds().ToArray() : new[] { client.BuildByTypeId(typeId) }.Where(build => build != null).ToArray();
        foreach (var build in builds)
        {
            Console.WriteLine("{0} / {1} #{2} {3} ({4}) {5:s} - {6:s}", build.ProjectName, build.TypeName, build.Number, build.Status, build.StatusText, build.StartDate, build.FinishDate);
        }
    }
}
catch (WebException exception) when (exception is RestClientConnectionException || exception is RestClientLoadDocumentException)
{
    Console.WriteLine(exception.Message);
    // Only connection and document errors end with exit code 1; any other exception is not caught
    // here.
    return 1;
}
return 0;
