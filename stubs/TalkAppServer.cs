// Yer tutucu: TalkApp sunucusunun ve eşleşme kodunu gösteren tarayıcı sayfasının yerine geçer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalkAppCompanion
{
    public class TalkAppServer
    {
        private HttpListener listener = new HttpListener();
        private JavaScriptSerializer serializer = new JavaScriptSerializer();
        private string code;

        public ConcurrentQueue<string> Actions { get; } = new ConcurrentQueue<string>();

        public TalkAppServer(int port, string code)
        {
            this.code = code;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new TalkAppServer(int.Parse(args[Array.IndexOf(args, "--port") + 1]), args[Array.IndexOf(args, "--code") + 1]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            });
        }

        private void Answer(HttpListenerContext http)
        {
            Dictionary<string, object> body;
            using (StreamReader reader = new StreamReader(http.Request.InputStream))
            {
                body = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            bool known = code.Equals(body["token"]);
            string answer = "";
            if (http.Request.Url.AbsolutePath == "/api/companion/heartbeat")
            {
                answer = serializer.Serialize(new { paired = known });
            }
            else if (known)
            {
                string line = body["action"] + ((bool)body["pressed"] ? " pressed" : " released");
                Console.WriteLine(line);
                Actions.Enqueue(line);
            }
            else
            {
                http.Response.StatusCode = 401;
            }
            using (StreamWriter writer = new StreamWriter(http.Response.OutputStream))
            {
                writer.Write(answer);
            }
        }
    }
}
