/*
 * Starts and watches local game client processes. The constructor writes the given public key to a
 * file in the save directory. City starts hand that file's path to the account API, which must be
 * set before StartCity is called, while sport starts launch the client executable directly with a
 * startup script argument. Running and AnyRunning poll process state by id or by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MideNix
{
  public sealed class OnlineGameProcess : IOnlineGame
  {
    private readonly string root;
    private readonly string keyPath;
    public AccountApi Api;

    public OnlineGameProcess(string projectRoot, string saveDirectory, string publicKey)
    {
      root = projectRoot;
      Directory.CreateDirectory(saveDirectory);
      keyPath = Path.Combine(saveDirectory, "server-login-key.pb");
      // ASCII encoding writes any non-ASCII character as a question mark.
      File.WriteAllText(keyPath, publicKey, new ASCIIEncoding());
    }

    public int StartCity(bool tour, string username, string grant)
    {
      return Api.StartOnlineGame(tour, username, grant, keyPath);
    }

    public int StartSport(string module, string startup)
    {
      string clientDirectory = Path.Combine(root, "working", "installed-client-1.230");
      // The environment variable is set only so the child inherits it at launch. The finally block
      // restores the earlier value even if starting fails, and a null earlier value removes it
      // again.
      string previousModule = Environment.GetEnvironmentVariable("F4_START_GAME");
      try
      {
        Environment.SetEnvironmentVariable("F4_START_GAME", module);
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(clientDirectory, "EmpireOfSports.exe"), "--passphrase=\"All your base are belong to us\" --overridecfg=\"" + Path.Combine(root, "local-service", "local-clock.cfg") + "\" --run-script-at-start=" + Quote(startup));
        info.WorkingDirectory = clientDirectory;
        info.UseShellExecute = false;
        info.WindowStyle = ProcessWindowStyle.Normal;
        // Only the id is kept; disposing the handle does not stop the process.
        using (Process p = Process.Start(info))
        {
          return p.Id;
        }
      }
      finally
      {
        Environment.SetEnvironmentVariable("F4_START_GAME", previousModule);
      }
    }

    // One command-line argument, quoted so that it stays a single argument.
    private static string Quote(string value)
    {
      // Follows the Windows argument rules, where backslashes are doubled only before a quote or
      // the closing quote. For example, one backslash before a quote becomes three then the quote,
      // and a trailing backslash becomes two. Null is quoted as an empty argument.
      StringBuilder text = new StringBuilder("\"");
      int slashes = 0;
      foreach (char character in value ?? "")
      {
        if (character == '\\') { slashes++; continue; }
        text.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
        text.Append(character);
        slashes = 0;
      }
      text.Append('\\', slashes * 2).Append('"');
      return text.ToString();
    }

    public bool Running(int pid)
    {
      try
      {
        // Ids of exited or unknown processes give false rather than throwing.
        using (Process p = Process.GetProcessById(pid))
        {
          return !p.HasExited;
        }
      }
      catch (ArgumentException) { return false; }
      catch (InvalidOperationException) { return false; }
    }

    public bool AnyRunning()
    {
      Process[] running = Process.GetProcessesByName("EmpireOfSports");
      // Only the count matters, so the handles are released at once.
      foreach (Process p in running) p.Dispose();
      return running.Length != 0;
    }
  }
}
