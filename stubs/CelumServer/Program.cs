/*
 * Stand-in for the Celum content API: starts the server on a library folder.
 * Usage: CelumServer <folder> <https api port> <http file port> <username> <password>
 */
if (args.Length != 5)
{
    Console.Error.WriteLine("Usage: CelumServer <folder> <https api port> <http file port> <username> <password>");
    return 2;
}

var app = CelumServer.StandInServer.Build(args[0], int.Parse(args[1]), int.Parse(args[2]), args[3], args[4]);
await app.StartAsync();
foreach (var url in app.Urls)
{
    Console.WriteLine($"Listening on {url}");
}
await app.WaitForShutdownAsync();
return 0;
