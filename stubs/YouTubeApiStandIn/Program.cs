// Starts the stand-in for the YouTube APIs and the Google sign-in on the URL given, e.g.
//   dotnet run --project stubs/YouTubeApiStandIn -- http://127.0.0.1:5080/
using YouTubeApiStandIn;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out _))
{
    Console.Error.WriteLine("Aufruf: YouTubeApiStandIn http://127.0.0.1:<Port>/");
    return 2;
}

using var server = StandInServer.Start(args[0], Path.Combine(AppContext.BaseDirectory, "data"));
Console.WriteLine($"YouTube-API-Stand-in läuft auf {server.Url}");
Console.WriteLine($"Vor dem Start von ReachQ: YOUTUBE_API_BASE_URI={server.Url}");
Console.WriteLine($"Client-Secret-JSON: {server.ClientSecretPath}");
Console.WriteLine("Beenden mit Strg+C.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
