// Starts the stand-in of the PayX CloudLink service and its terminal (see CloudLinkStub.cs) on 127.0.0.1.
// dotnet run --project stubs/PayXCloudLinkStub -- [--port 5099] [--key payx-demo-key] [--serial PAX-0001] [--merchant M001] [--unresponsive]
using PayXCloudLinkStub;

string Arg(string name, string fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

int port = int.Parse(Arg("--port", "5099"));
var stub = new CloudLinkStub(port, Arg("--key", "payx-demo-key"), Arg("--serial", "PAX-0001"), Arg("--merchant", "M001"), args.Contains("--unresponsive"));
stub.Start();
Console.WriteLine("PayX CloudLink stand-in listening on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
Thread.Sleep(Timeout.Infinite);
