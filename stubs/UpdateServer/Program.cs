// Stand-in for the update server: dotnet run --project stubs/UpdateServer -- FOLDER URL
// serves FOLDER at URL (for example http://127.0.0.1:8080/) until Ctrl+C.
using UpdateServerStub;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: UpdateServer FOLDER URL");
    return 2;
}

using var server = new UpdateServer(args[0], args[1]);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {server.BaseUri}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
