// Stand-in for the loyalty server: dotnet run -- <address, e.g. http://127.0.0.1:5080/> <tags file>
using var server = new LoyaltyServer.LoyaltyServer(args[0], args[1]);
Console.WriteLine($"Loyalty server on {args[0]}, tags from {args[1]}");
Thread.Sleep(Timeout.Infinite);
