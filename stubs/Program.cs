// Stand-in servers of MeldeTix, started as the README says: dotnet run --project stubs [url]
using MeldeTix.Stubs;

string url = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MELDETIX_STUBS_URL") ?? "http://localhost:5180";
WebApplication app = StubServer.Start(url);
Console.WriteLine($"MeldeTix stand-ins listening on {url}");
app.WaitForShutdown();
