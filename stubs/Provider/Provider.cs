// Stand-in for an OpenAI-compatible chat provider (the `<base>/chat/completions` endpoint that
// CallProvider, PostChat, PingChat and the vision path of ScreenshotAsk call). It listens on
// http://127.0.0.1:<port>/ (8799 unless a port is given), so settings.baseUrl
// "http://127.0.0.1:8799/v1" points the program at it.
//
// The reply is computed from the messages: an instruction "Reply with exactly the single word: X"
// gives X, a sum, difference, product or quotient of two numbers in the last user text gives its
// value, an image part is described by its PNG size, and anything else is summed up from the text.
// A request without a "Bearer sk-..." key gets 401, a body without messages 400.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Galrivio.Stubs
{
    public static class Provider
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8799";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("provider stand-in on http://127.0.0.1:" + port + "/v1");
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                int status; object body;
                try { status = Answer(c.Request, out body); }
                catch (Exception ex) { status = 400; body = Failure(ex.Message); }
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        private static object Failure(string message)
        {
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", message } } } };
        }

        private static int Answer(HttpListenerRequest request, out object body)
        {
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/chat/completions"))
            { body = Failure("not found: " + request.HttpMethod + " " + request.Url.AbsolutePath); return 404; }
            string auth = request.Headers["Authorization"] ?? "";
            if (!Regex.IsMatch(auth, @"^Bearer sk-\S+$"))
            { body = Failure("Incorrect API key provided."); return 401; }
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Dictionary<string, object> req = json.DeserializeObject(text) as Dictionary<string, object>;
            IList messages = req != null && req.ContainsKey("messages") ? req["messages"] as IList : null;
            if (messages == null || messages.Count == 0)
            { body = Failure("messages must be a non-empty array"); return 400; }
            string model = req.ContainsKey("model") ? Convert.ToString(req["model"]) : "";
            body = new Dictionary<string, object>
            {
                { "id", "chatcmpl-" + Guid.NewGuid().ToString("N") },
                { "object", "chat.completion" },
                { "model", model },
                { "choices", new object[] { new Dictionary<string, object> {
                    { "index", 0 }, { "finish_reason", "stop" },
                    { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", Reply(messages) } } } } } }
            };
            return 200;
        }

        // The reply to the last user message; content is a string or a list of text and image_url parts.
        private static string Reply(IList messages)
        {
            Dictionary<string, object> last = null;
            foreach (object m in messages)
            {
                Dictionary<string, object> d = m as Dictionary<string, object>;
                if (d != null && Convert.ToString(d["role"]) == "user") last = d;
            }
            if (last == null) return "No user message was given.";
            StringBuilder text = new StringBuilder();
            List<string> images = new List<string>();
            IList parts = last["content"] as IList;
            if (parts == null) text.Append(Convert.ToString(last["content"]));
            else foreach (object p in parts)
            {
                Dictionary<string, object> part = p as Dictionary<string, object>;
                if (part == null) continue;
                if (Convert.ToString(part["type"]) == "text") text.Append(Convert.ToString(part["text"])).Append('\n');
                else if (Convert.ToString(part["type"]) == "image_url")
                    images.Add(Convert.ToString(((Dictionary<string, object>)part["image_url"])["url"]));
            }
            string t = text.ToString();
            Match word = Regex.Match(t, @"single word:\s*(\S+)");
            if (word.Success) return word.Groups[1].Value;
            Match sum = Regex.Match(t, @"(-?\d+(?:\.\d+)?)\s*([-+*/×x÷])\s*(-?\d+(?:\.\d+)?)");
            if (sum.Success)
            {
                double a = double.Parse(sum.Groups[1].Value, CultureInfo.InvariantCulture);
                double b = double.Parse(sum.Groups[3].Value, CultureInfo.InvariantCulture);
                string op = sum.Groups[2].Value;
                double v = op == "+" ? a + b : op == "-" ? a - b : op == "/" || op == "÷" ? a / b : a * b;
                return v.ToString(CultureInfo.InvariantCulture);
            }
            if (images.Count > 0) return "An image of " + PngSize(images[0]) + " pixels.";
            string flat = Regex.Replace(t, @"\s+", " ").Trim();
            return "You wrote " + flat.Split(' ').Length + " words: " + (flat.Length > 120 ? flat.Substring(0, 120) + "…" : flat);
        }

        // Width x height from the IHDR chunk of a data:image/png;base64 URL.
        private static string PngSize(string dataUrl)
        {
            int comma = dataUrl.IndexOf(',');
            byte[] png = Convert.FromBase64String(dataUrl.Substring(comma + 1));
            if (png.Length < 24) return "unknown size";
            int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            return w + "x" + h;
        }
    }
}
