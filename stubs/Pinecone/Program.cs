// Starts the Pinecone stand-in on 127.0.0.1 and runs until stopped:
//   dotnet run --project stubs/Pinecone -- <port> <api-key>
using Stubs.Pinecone;

if (args.Length < 2) { Console.Error.WriteLine("Usage: dotnet run --project stubs/Pinecone -- <port> <api-key>"); return 2; }
using var server = new PineconeStubServer(args[1], int.Parse(args[0]));
Console.WriteLine("Pinecone stand-in on " + server.Host + " (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;
