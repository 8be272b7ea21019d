using System;
using System.IO;
using System.Threading;

namespace MideNix
{
    public static class OnlinePlayer
    {
        public static int Run(string root, string serverFile)
        {
            try
            {
                OnlineServer onlineServer = OnlineServer.Load(serverFile);
                var gate = new object();
                Action<string> log = message =>
                {
                    lock (gate)
                        Console.WriteLine(DateTime.UtcNow.ToString("o") + " " + message);
                };
                var privateDirectory = Path.Combine(root, "local-service", "private");
                var game = new OnlineGameProcess(root, Path.Combine(privateDirectory, "online", onlineServer.Name), onlineServer.publicKey);
                using (var host = new OnlineHost(root, privateDirectory, onlineServer, 50001, 60080, log, game: game))
                {
                    host.Check();
                    log("Online play on " + onlineServer.host + ":" + onlineServer.port +
                        ": game login on 127.0.0.1:50001, pages on http://127.0.0.1:60080/. Solo saves are not opened.");
                    bool running = true;
                    Console.CancelKeyPress += (sender, cancel) => { cancel.Cancel = true; running = false; };
                    var faults = new ServiceFaults(log);
                    while (running)
                    {
                        faults.Run("online link", host.ProcessOne);
                        Thread.Sleep(10);
                    }
                }
                return 0;
            }
            catch (OnlineRefusal refusal) { Console.Error.WriteLine(refusal.Message); return 2; }
            catch (Exception error) { Console.Error.WriteLine(error); return 1; }
        }
    }
}
