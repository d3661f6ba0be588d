// Plain stand-in for the game's server (not the real server): command-line entry point.
namespace GameServer;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: GameServer SERVER_DIR [PORT]");
            return 2;
        }
        string folder = Path.GetFullPath(args[0]);
        int port = args.Length > 1 ? int.Parse(args[1]) : 5555;

        var server = new Server(folder);
        server.Start(port);
        Console.WriteLine($"Game server stand-in listening on port {port}, folder {folder}");

        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
        var input = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
            done.Set();
        }) { IsBackground = true };
        input.Start();

        done.Wait();
        server.Stop();
        Console.WriteLine("Game server stand-in stopped");
        return 0;
    }
}
