/*
 * Starts the local service. Solo play (the default) opens the account store on the solo save
 * folder, configured with every catalog from the content files, and serves the game's native
 * port 50001 and the pages and API on 60080 from one polling loop. --online SERVER-FILE plays
 * against an online server instead (OnlinePlayer.Run). --server PORT runs the online server that
 * players connect to, on its own save folder, and writes the server file they load.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace MideNix
{
    public static class LocalService
    {
        const string Usage = "Usage: BrirariaLocalService.exe [--root directory] [--key protected-key] " +
            "[--online server-file | --server port [--pfx certificate.pfx] [--pfx-password password] [--name name]]";

        public static int Main(string[] args)
        {
            try
            {
                string root = Directory.GetCurrentDirectory(), key = null, online = null, pfx = null, password = "", name = "local";
                int server = 0;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                    else if (args[i] == "--key" && i + 1 < args.Length) key = Path.GetFullPath(args[++i]);
                    else if (args[i] == "--online" && i + 1 < args.Length) online = Path.GetFullPath(args[++i]);
                    else if (args[i] == "--server" && i + 1 < args.Length) server = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
                    else if (args[i] == "--pfx" && i + 1 < args.Length) pfx = Path.GetFullPath(args[++i]);
                    else if (args[i] == "--pfx-password" && i + 1 < args.Length) password = args[++i];
                    else if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
                    else throw new ArgumentException(Usage);
                }
                root = Path.GetFullPath(root);
                if (online != null) return OnlinePlayer.Run(root, online);
                if (server != 0) return Server(root, server, key, pfx, password, name);
                return Solo(root, key);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Local service failed: " + exception.Message);
                return 1;
            }
        }

        static Action<string> Log()
        {
            var gate = new object();
            return message => { lock (gate) Console.WriteLine(DateTime.UtcNow.ToString("o") + " " + message); };
        }

        static int Solo(string root, string key)
        {
            var log = Log();
            string privateDirectory = Path.Combine(root, "local-service", "private");
            AccountStore store = ContentStore.Open(root, Path.Combine(privateDirectory, "solo"));
            bool running = true;
            Console.CancelKeyPress += (sender, cancel) => { cancel.Cancel = true; running = false; };
            using (var listener = new ConnectionListener(50001, null, log))
            using (var api = new AccountApi(60080, store, root, log, true))
            {
                listener.Accounts = store;
                listener.AuthKeyPath = key;
                // Sports and the city's activities start their clients as online play does; the
                // game process keeps the public login key the city encrypts its credentials with.
                var game = new OnlineGameProcess(root, Path.Combine(privateDirectory, "solo"), key == null ? null : RemoteServer.PublicKey(key)) { Api = api };
                if (key != null) api.LoginKeyPath = Path.Combine(privateDirectory, "solo", "server-login-key.pb");
                api.Activities = new LocalActivities(store, api, game, root, log);
                log("Local service: game login on " + listener.Endpoint + (key == null ? " (no --key: logins get status 4)" : "") +
                    ", pages on http://127.0.0.1:" + api.Port + "/. Press Ctrl+C to stop.");
                var faults = new ServiceFaults(log);
                while (running)
                {
                    faults.Run("native port", listener.ProcessOne);
                    faults.Run("account service", api.ProcessOne);
                    Thread.Sleep(10);
                }
            }
            log("Local service stopped.");
            return 0;
        }

        static int Server(string root, int port, string key, string pfx, string password, string name)
        {
            if (key == null) throw new ArgumentException("The online server needs --key to check logins.");
            var log = Log();
            string directory = Path.Combine(root, "local-service", "private", "server");
            AccountStore store = ContentStore.Open(root, directory);
            // Mono lacks CertificateRequest, so a PFX file stands in for the development certificate there.
            var certificate = pfx != null ? new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable) : RemoteFrames.DevelopmentCertificate();
            bool running = true;
            Console.CancelKeyPress += (sender, cancel) => { cancel.Cancel = true; running = false; };
            using (var remote = new RemoteServer(port, certificate, store, key, log))
            {
                string file = Path.Combine(directory, name + ".json");
                RemoteServer.WriteServerFile(file, name, "127.0.0.1", remote.Port, certificate, key);
                log("Online server " + name + " on 127.0.0.1:" + remote.Port + "; players start with --online " + file + ". Press Ctrl+C to stop.");
                while (running) Thread.Sleep(100);
            }
            log("Online server stopped.");
            return 0;
        }
    }
}
