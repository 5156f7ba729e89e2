// A node of the relay: listens on PORT, connects to each PEER_PORT on loopback, subscribes to the
// article, broadcasts each line of standard input as a comment on it ("status" prints the status),
// and shuts down at the end of input.
using System;
using System.Collections.Generic;
using Ixrodor;
using Ixrodor.Providers.P2P;

class Program
{
    static int Main(string[] args)
    {
        // Parse throws FormatException for a non-http(s) URL, so a bad --article value ends the
        // program with an exception.
        var article = ArticleKey.Parse("http://localhost/example/1234567890");
        var category = "example";
        var peers = new List<int>();
        int port = 0;
        // This is null when the variable is unset. A --server argument overrides it, since the
        // arguments are read after this line.
        NetUtility.OfficialServerUrl = Environment.GetEnvironmentVariable("IXRODOR_OFFICIAL_SERVER");
        // Arguments are taken in flag/value pairs. An unknown flag is skipped together with its
        // value, and a last flag with no value is ignored. A non-numeric port makes int.Parse
        // throw.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--peer": peers.Add(int.Parse(args[i + 1])); break;
                case "--article": article = ArticleKey.Parse(args[i + 1]); break;
                case "--category": category = args[i + 1]; break;
                case "--server": NetUtility.OfficialServerUrl = args[i + 1]; break;
            }
        }
        // The port stays 0 when --port is missing, and the program exits with code 2.
        if (port <= 0)
        {
            Console.Error.WriteLine("usage: Example --port PORT [--peer PEER_PORT]... [--article URL] [--category NAME] [--server URL]");
            return 2;
        }

        var manager = new PeerManager(Guid.NewGuid(), new Service(), new BoardKey(category), port);
        manager.OnReceiveComment += (source, key, comment) =>
            Console.WriteLine("comment {0} #{1} ({2}) from {3}: {4} [{5}]", key, comment.Number, comment.Type, source,
                string.Join(" / ", comment.Body), string.Join(" / ", comment.Data));
        manager.OnReceiveDirective += (session, command, lines) =>
        {
            Console.WriteLine("directive {0} {1} from {2}", command, string.Join(" ", lines), session.RemoteEndPoint);
            return true;
        };
        manager.OnDidEstablishSession += session => Console.WriteLine("new session {0} ({1})", session.RemoteEndPoint, session.Passive ? "passive" : "active");
        manager.OnDisconnectedSession += session => Console.WriteLine("closed session {0}", session.RemoteEndPoint);
        manager.OnShutdownSession += session => Console.WriteLine("shut down by {0}", session.RemoteEndPoint);
        manager.OnPeerNotFound += name => Console.WriteLine("peer not found in {0}", name);
        manager.OnServerError += (url, ex) => Console.WriteLine("official server error");
        manager.OnDetectNewProtocol += version => Console.WriteLine("new protocol detected: {0}", version);

        manager.StartToListen();
        manager.StartToCollaborate();
        foreach (var peer in peers)
            manager.ConnectPeer(peer);
        manager.Subscribe(new[] { article });

        // Comment numbers start at 1 and rise by one per broadcast line; "status" lines take no
        // number, because continue comes before ++number.
        int number = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line == "status")
            {
                var report = new Dictionary<string, string>();
                manager.ReportStatus(report);
                foreach (var entry in report)
                    Console.WriteLine("{0} = {1}", entry.Key, entry.Value);
                continue;
            }
            // Each input line becomes the only body line of a comment stamped in UTC, with no data
            // lines.
            var comment = new Comment(++number, DateTime.UtcNow, new[] { line }, new string[0], CommentType.None);
            manager.Broadcast(null, article, comment);
        }

        // This is reached when Console.ReadLine returns null at the end of standard input.
        manager.Shutdown();
        manager.Dispose();
        return 0;
    }
}
