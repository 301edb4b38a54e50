// Stand-in for kerosine-core.exe: the real core runs elevated and drives the sing-box engine
// through a Wintun adapter, which this project cannot have. This one answers the same command
// line and pipe, doing the parsing, fetching and state keeping for real, with no engine behind.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Kerosine.Core;
using Kerosine.CoreStub;

Console.OutputEncoding = new UTF8Encoding(false);
try
{
    switch (args.FirstOrDefault())
    {
        case "import":
            Print(Links.Parse(await new StreamReader(Console.OpenStandardInput(), Encoding.UTF8).ReadToEndAsync()));
            return 0;
        case "fetch":
            Print(await Fetch.RunAsync(args[1..]));
            return 0;
        case "version":
            Print(new CoreVersion
            {
                SingBox = "absent (stand-in core without an engine)",
                Core = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                Go = RuntimeInformation.FrameworkDescription,
            });
            return 0;
        case "run":
            var at = Array.IndexOf(args, "--parent-pid");
            await Tunnel.ServeAsync(at > 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : null);
            return 0;
        case "install-service":
            throw new CoreException("service_unavailable", "the stand-in core has no service manager to install into");
        default:
            throw new CoreException("generic", "usage: kerosine-core run [--parent-pid N] | import | fetch <url> [--header \"Name: value\"]... | version | install-service");
    }
}
catch (CoreException e)
{
    Print(new CoreError { Kind = e.Kind, Message = e.Message });
    return 1;
}

static void Print<T>(T value) => Console.WriteLine(JsonSerializer.Serialize(value, ControlClient.Json));
