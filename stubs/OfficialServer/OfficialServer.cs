/*
 * Stand-in for the official server, which can't be had here: a small HTTP server on a loopback
 * port that serves p2p.php. "register" records the caller's address, the given port and the time
 * under the category and answers the caller's address; "introduce" answers the nodes recorded
 * under the category as ip,port,date;... with the date in local time.
 */
namespace Ixrodor.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;

    public class OfficialServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Dictionary<IPEndPoint, DateTime>> categories = new Dictionary<string, Dictionary<IPEndPoint, DateTime>>();
        readonly Thread serving;

        public OfficialServer(int port)
        {
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.listener.Start();
            this.serving = new Thread(this.Serve) { IsBackground = true };
            this.serving.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var query = context.Request.QueryString;
                string answer = null;
                if (context.Request.Url.AbsolutePath == "/p2p.php" && query["category"] != null)
                    answer = this.Answer(query["command"], query["category"], query["port"], context.Request.RemoteEndPoint.Address);
                context.Response.StatusCode = answer == null ? 400 : 200;
                var body = Encoding.UTF8.GetBytes(answer ?? "bad request");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        string Answer(string command, string category, string port, IPAddress caller)
        {
            lock (this.categories)
            {
                Dictionary<IPEndPoint, DateTime> nodes;
                if (!this.categories.TryGetValue(category, out nodes))
                    this.categories[category] = nodes = new Dictionary<IPEndPoint, DateTime>();

                int number;
                if (command == "register" && int.TryParse(port, out number) && number > 0 && number < 65536)
                {
                    nodes[new IPEndPoint(caller, number)] = DateTime.Now;
                    Console.WriteLine("registered {0}:{1} under {2}", caller, number, category);
                    return caller.ToString();
                }
                if (command == "introduce")
                    return string.Join(";", nodes.Select(n => n.Key.Address + "," + n.Key.Port + "," + n.Value.ToString("yyyy-MM-dd HH:mm:ss")));
                return null;
            }
        }

        public static void Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: OfficialServer PORT");
                Environment.Exit(2);
                return;
            }
            using (new OfficialServer(port))
            {
                Console.WriteLine("official server stand-in on http://127.0.0.1:{0}/ ; Ctrl+C ends it", port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
