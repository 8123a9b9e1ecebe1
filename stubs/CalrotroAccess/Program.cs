// Part of the stand-in for the access service the launcher talks to: serves it on a loopback URL.
//   dotnet run --project stubs/CalrotroAccess -- --urls http://127.0.0.1:8787
//     [--launcher-folder=DIR --launcher-version=V]   (ships DIR, zipped at start, as a launcher update)
using System.Runtime.InteropServices;
using CalrotroAccess;

string? Option(string name) =>
  args.Select((a, i) => a.StartsWith(name + "=") ? a[(name.Length + 1)..] : a == name && i + 1 < args.Length ? args[i + 1] : null)
    .FirstOrDefault(v => v is not null);

var url = Option("--urls") ?? "http://127.0.0.1:8787";
if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !parsed.IsLoopback)
{
  Console.Error.WriteLine("--urls must be one loopback http URL, such as http://127.0.0.1:8787");
  return 2;
}
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await using var server = await AccessServer.StartAsync(url, Option("--launcher-folder"), Option("--launcher-version"));
Console.WriteLine($"Calrotro access stand-in listening on {server.BaseUrl}");
await stop.Task;
return 0;
