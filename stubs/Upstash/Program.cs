// Starts the Upstash REST stand-in on 127.0.0.1, handing commands on to a local redis-server, and runs until stopped:
//   dotnet run --project stubs/Upstash -- <port> <token> <redis host:port>
using Stubs.Upstash;

if (args.Length < 3) { Console.Error.WriteLine("Usage: dotnet run --project stubs/Upstash -- <port> <token> <redis host:port>"); return 2; }
using var server = new UpstashStubServer(args[1], int.Parse(args[0]), args[2]);
Console.WriteLine("Upstash stand-in on " + server.RestUrl + " (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;
