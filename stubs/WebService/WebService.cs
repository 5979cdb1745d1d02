// Stand-in for the maker's web service on this machine: a small HTTP server on loopback that the
// phone reaches as its HTTP proxy. It serves the device pages (main.aspx) and the status
// endpoint (status.aspx), and what it returns comes from what it was sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIn
{
    public sealed class WebService : IDisposable
    {
        /// <summary>
        /// The languages its pages exist in: heading, choice, status and chosen texts.
        /// </summary>
        private static readonly Dictionary<string, (string Name, string[] Texts)> Languages = new Dictionary<string, (string, string[])>
        {
            ["en"] = ("English", new[] { "Decoding data", "Choose the decoding data for", "Scanner status", "Chosen" }),
            ["ko"] = ("한국어", new[] { "디코딩 데이터", "디코딩 데이터를 선택하세요:", "스캐너 상태", "선택됨" }),
            ["ja"] = ("日本語", new[] { "デコードデータ", "デコードデータを選んでください:", "スキャナーの状態", "選択済み" }),
            ["de"] = ("Deutsch", new[] { "Dekodierdaten", "Wählen Sie die Dekodierdaten für", "Scannerstatus", "Gewählt" }),
        };

        private readonly TcpListener listener;
        private int lastSession;

        public WebService(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// The sessions opened by device pages, by session ID.
        /// </summary>
        public ConcurrentDictionary<string, Session> Sessions { get; } = new ConcurrentDictionary<string, Session>();

        public sealed class Session
        {
            public string MachineID, SerialNumber, Version, Language;
            public string NcData = string.Empty;
            public List<string> Statuses = new List<string>();
        }

        public void Dispose() => listener.Stop();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        /// <summary>
        /// One request a connection: the request line (absolute, as a proxy gets it, or a path),
        /// the headers and a form body.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = reader.ReadLine()?.Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        var colon = line.IndexOf(':');
                        headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
                    {
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                    var body = new char[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                    for (int read = 0; read < body.Length;)
                    {
                        read += reader.Read(body, read, body.Length - read);
                    }
                    var url = new Uri(new Uri("http://" + headers.GetValueOrDefault("Host", "localhost")), request[1]);
                    var (status, type, text) = Answer(url, HttpUtility.ParseQueryString(url.Query), HttpUtility.ParseQueryString(new string(body)));
                    var content = Encoding.UTF8.GetBytes(text);
                    stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                    stream.Write(content);
                }
                catch (Exception e)
                {
                    // The client went away, or sent no request it can read.
                    Console.Error.WriteLine("web service stand-in: " + e.Message);
                }
            }
        }

        private (string, string, string) Answer(Uri url, System.Collections.Specialized.NameValueCollection query, System.Collections.Specialized.NameValueCollection form)
        {
            var notFound = ("404 Not Found", "text/plain", "not found");
            var statusUrl = new Uri(url, "status.aspx").GetLeftPart(UriPartial.Path);
            Session session = null;
            switch (url.AbsolutePath.Split('/').Last())
            {
                case "status.aspx":
                    if (form["requestLanguageList"] != null)
                    {
                        var list = string.Join(",", Languages.Select(l => $"\"{l.Value.Name}/{l.Key}\""));
                        return ("200 OK", "application/json", "{\"language\":[" + list + "]}");
                    }
                    if (form["sessionID"] == null || !Sessions.TryGetValue(form["sessionID"], out session))
                    {
                        return notFound;
                    }
                    if (form["requestNCdata"] != null)
                    {
                        return ("200 OK", "application/json", "{\"ncData\":\"" + HttpUtility.JavaScriptStringEncode(session.NcData) + "\"}");
                    }
                    if (form["pushStatus"] != null)
                    {
                        lock (session.Statuses)
                        {
                            session.Statuses.Add(form["pushStatus"]);
                        }
                        return ("200 OK", "text/plain", "OK");
                    }
                    return notFound;
                case "main.aspx":
                    if (query["mid"] != null && query["serial"] != null && query["version"] != null)
                    {
                        session = new Session { MachineID = query["mid"], SerialNumber = query["serial"], Version = query["version"], Language = query["lang"] ?? "en" };
                        Sessions[Interlocked.Increment(ref lastSession).ToString()] = session;
                    }
                    else if (query["sessionID"] == null || !Sessions.TryGetValue(query["sessionID"], out session))
                    {
                        return notFound;
                    }
                    if (query["data"] != null)
                    {
                        session.NcData = query["data"];
                    }
                    return ("200 OK", "text/html", Page(session, Sessions.First(s => s.Value == session).Key, statusUrl));
                default:
                    return notFound;
            }
        }

        /// <summary>
        /// The device's page: its choices of decoding data as links to the session's address,
        /// the chosen one, the statuses the scanner sent and a link to the app's store page.
        /// </summary>
        private static string Page(Session session, string id, string statusUrl)
        {
            var texts = (Languages.TryGetValue(session.Language, out var language) ? language : Languages["en"]).Texts;
            string Link(string data) => "main.aspx?" + HttpUtility.HtmlAttributeEncode($"statusURL={HttpUtility.UrlEncode(statusUrl)}&sessionID={id}&data={HttpUtility.UrlEncode(data)}");
            var html = new StringBuilder($"<html><body><h1>{texts[0]}</h1><p>{texts[1]} {HttpUtility.HtmlEncode(session.MachineID)} / {HttpUtility.HtmlEncode(session.SerialNumber)} / {HttpUtility.HtmlEncode(session.Version)}</p><ul>");
            for (int n = 1; n <= 3; n++)
            {
                var data = $"!NC{session.MachineID},{n};";
                html.Append($"<li><a href=\"{Link(data)}\">{HttpUtility.HtmlEncode(data)}</a></li>");
            }
            html.Append($"</ul><p>{texts[3]}: {HttpUtility.HtmlEncode(session.NcData)}</p><h2>{texts[2]}</h2><ul>");
            lock (session.Statuses)
            {
                session.Statuses.ForEach(s => html.Append($"<li>{HttpUtility.HtmlEncode(s)}</li>"));
            }
            return html.Append("</ul><p><a href=\"https://play.google.com/store/apps/details?id=com.example.miracle\">App</a></p></body></html>").ToString();
        }

        public static void Main(string[] args)
        {
            using var service = new WebService(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine($"web service stand-in on 127.0.0.1:{service.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
