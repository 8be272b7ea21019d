using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideNix.Tests
{
    // A store configured from the repository's content files on a fresh save folder, with the
    // account API on a free port served from a background loop, as the local service runs them.
    sealed class LocalApi : IDisposable
    {
        public readonly string Save = Path.Combine(Path.GetTempPath(), "briraria-test-" + Guid.NewGuid().ToString("N"));
        public readonly AccountStore Store;
        public readonly AccountApi Api;
        readonly Thread pump;
        volatile bool stopped;
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static string Root
        {
            get
            {
                string directory = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(directory, "Briraria.sln"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
                return directory;
            }
        }

        public LocalApi()
        {
            Store = ContentStore.Open(Root, Save);
            Api = new AccountApi(0, Store, Root, null, true);
            pump = new Thread(() => { while (!stopped) Api.ProcessOne(); }) { IsBackground = true };
            pump.Start();
        }

        // Posts to /api/<type>; returns the status code and the parsed answer.
        public int Post(string type, string ticket, object data, out Dictionary<string, object> answer)
        {
            var body = json.Deserialize<Dictionary<string, object>>(json.Serialize(data ?? new object()));
            if (ticket != null) body["ticket"] = ticket;
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Api.Port + "/api/" + type);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                answer = text.StartsWith("{") ? json.Deserialize<Dictionary<string, object>>(text) : new Dictionary<string, object> { { "value", json.DeserializeObject(text) } };
                return (int)response.StatusCode;
            }
        }

        public Dictionary<string, object> Call(string type, string ticket, object data = null)
        {
            Dictionary<string, object> answer;
            int status = Post(type, ticket, data, out answer);
            if (status != 200) throw new InvalidOperationException(type + " answered " + status + ": " + (answer.ContainsKey("error") ? answer["error"] : ""));
            return answer;
        }

        public const string Password = "secret-pass-1";

        // Registers, logs in and creates a male character through the pages' API; returns the web ticket.
        public string Player(string username, string character)
        {
            Call("register", null, new { username, password = Password });
            string ticket = (string)Call("login", null, new { username, password = Password })["ticket"];
            Call("create-character", ticket, new { name = character, gender = "M", height = 185, build = 0.5 });
            return ticket;
        }

        // A native game login for the account, standing at the given place in the starting scene.
        public LocalSession EnterCity(string username, double x = 0, double z = 0)
        {
            int status;
            LocalSession native = Store.Authenticate(username, Password, true, out status);
            string state = Path.Combine(Store.BridgeDirectory, native.Ticket + "-state.json");
            File.WriteAllText(state, json.Serialize(new { Zone = CityLocations.Outdoor, X = x, Y = 0, Z = z, AngleX = 0, AngleY = 0, AngleZ = 0, TourEnabled = true }));
            File.SetLastWriteTimeUtc(state, DateTime.UtcNow);
            Store.PollWorldBridge(true);
            return native;
        }

        public void Dispose()
        {
            stopped = true;
            pump.Join();
            Api.Dispose();
            try { Directory.Delete(Save, true); } catch (IOException) { }
        }
    }
}
