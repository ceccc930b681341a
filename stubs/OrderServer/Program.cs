/*
 * Console of the order server's stand-in: `OrderServer [port] [data folder]` (55501, ./serverdata).
 * Typed commands: END, WHO, PULL <SANG|GERE|MAP> <code> <gu>, QUIT.
 */
using OrderServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 55501;
string dataDir = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "serverdata");
await using var server = Server.Start(dataDir, port);
string? line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (w.FirstOrDefault()?.ToUpperInvariant())
    {
        case "END": server.End(); break;
        case "WHO": server.Who(); break;
        case "PULL" when w.Length >= 3: server.Pull(w[1].ToUpperInvariant(), w[2], w.ElementAtOrDefault(3) ?? ""); break;
        case "QUIT": return;
        case null: break;
        default: Console.WriteLine("commands: END | WHO | PULL <SANG|GERE|MAP> <code> <gu> | QUIT"); break;
    }
}
// Without a console (input closed), keep serving until stopped.
await Task.Delay(Timeout.Infinite);
