// Stand-in for the EFR fiscal service (EFSTA, Slovakia): HTTP listener, routing, /cfg, /state and journal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Efr
{
    public sealed partial class EfrServer : IDisposable
    {
        private static readonly string[][] RequiredCfg =
        {
            new[] { "Cmp", "Nam" }, new[] { "Cmp", "Ctry" }, new[] { "Cmp", "TaxId" }, new[] { "Cmp", "FR_NAF" },
            new[] { "Loc", "TL" }, new[] { "Loc", "Adr" }, new[] { "Loc", "Zip" }, new[] { "Loc", "FR_SIR" },
            new[] { "Trm", "TT" },
        };

        private readonly object sync = new object();
        private readonly TextWriter journal;
        private readonly List<(string Path, JObject Body)> received = new List<(string Path, JObject Body)>();
        private readonly Dictionary<string, JObject> configs = new Dictionary<string, JObject>();
        private HttpListener listener;
        private Thread loop;

        public EfrServer(int port, TextWriter journal = null)
        {
            Port = port;
            this.journal = journal ?? Console.Out;
        }

        public int Port { get; }

        /// <summary>What GET /cfg answers as RN_TT.</summary>
        public bool PerTerminalConfig { get; set; }

        /// <summary>What GET /state answers as Version.</summary>
        public string Version { get; set; } = "1.0.0";

        /// <summary>Every request received so far, in order; Path includes the query, Body is null for GETs and malformed JSON.</summary>
        public (string Path, JObject Body)[] Received()
        {
            lock (sync) return received.ToArray();
        }

        public void Start()
        {
            lock (sync)
            {
                if (listener != null) return;
                var l = new HttpListener();
                l.Prefixes.Add($"http://localhost:{Port}/");
                l.Start();
                listener = l;
                loop = new Thread(() => Serve(l)) { IsBackground = true, Name = "EFR stand-in :" + Port };
                loop.Start();
            }
        }

        /// <summary>Releases the port; all state is kept, so Start may be called again.</summary>
        public void Stop()
        {
            HttpListener l;
            Thread t;
            lock (sync)
            {
                l = listener;
                t = loop;
                listener = null;
                loop = null;
            }
            if (l == null) return;
            l.Close();
            t.Join();
        }

        public void Dispose() => Stop();

        private void Serve(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    lock (sync) if (listener != l) return; // stopped (Mono leaves IsListening true after Close)
                    continue;
                }
                try
                {
                    Handle(ctx);
                }
                catch (Exception e)
                {
                    WriteJournal($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> ERROR {e.GetType().Name}: {e.Message}");
                    try { ctx.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.PathAndQuery;
            string route = req.Url.AbsolutePath.TrimEnd('/');
            JObject body = null;
            string error = null;
            if (req.HttpMethod == "POST")
            {
                string text;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                try
                {
                    body = ParseObject(text);
                }
                catch (JsonException e)
                {
                    error = "Malformed JSON: " + e.Message;
                }
            }

            lock (sync)
            {
                received.Add((path, body));
                var (answer, outcome) = Dispatch(req.HttpMethod, route, req.QueryString["RN"], body, error);
                int status = 200;
                if (answer == null)
                {
                    status = 404;
                    answer = new JObject { ["Result"] = Result("BAD", $"Unknown path {req.HttpMethod} {route}") };
                }
                WriteJournal($"{req.HttpMethod} {path} {outcome}");
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                // No idle keep-alive connections: Mono's HttpListener.Close would answer them with an
                // unsolicited empty "200 OK", so a stopped server must not leave any behind.
                ctx.Response.KeepAlive = false;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private (JObject Answer, string Outcome) Dispatch(string method, string route, string rn, JObject body, string error)
        {
            switch (method + " " + route)
            {
                case "GET /state":
                    return (new JObject { ["Version"] = Version }, "-> OK Version=" + Version);
                case "GET /cfg":
                    return (new JObject { ["RN_TT"] = PerTerminalConfig, ["Result"] = Result("OK") }, $"-> OK RN_TT={PerTerminalConfig}");
                case "POST /cfg":
                    return PostCfg(rn, body, error);
                case "POST /register":
                    return Register(body, error, voidPath: false);
                case "POST /register/void":
                    return Register(body, error, voidPath: true);
                default:
                    return (null, "-> 404 unknown path");
            }
        }

        private (JObject, string) PostCfg(string rn, JObject body, string error)
        {
            var cfg = body?["RootCfgC"] as JObject;
            string problem = error
                ?? (string.IsNullOrEmpty(rn) ? "Query parameter RN is missing" : null)
                ?? (cfg == null ? "RootCfgC is missing" : null);
            if (problem == null)
            {
                foreach (var f in RequiredCfg)
                {
                    if (string.IsNullOrEmpty(Str(cfg[f[0]], f[1])))
                    {
                        problem = $"Required field {f[0]}.{f[1]} is missing or empty";
                        break;
                    }
                }
            }
            if (problem != null) return (new JObject { ["Result"] = Result("BAD", problem) }, "-> BAD: " + problem);
            configs[rn] = (JObject)cfg.DeepClone();
            return (new JObject { ["Result"] = Result("OK") }, $"config RN={rn} Nam=\"{Str(cfg["Cmp"], "Nam")}\" -> OK");
        }

        private void WriteJournal(string line)
        {
            lock (sync)
            {
                journal.WriteLine($"{DateTime.Now.ToString("s", CultureInfo.InvariantCulture)} {line}");
                journal.Flush();
            }
        }

        /// <summary>Parses a JSON object; dates and numbers are kept as written (no DateTime/double conversion).</summary>
        private static JObject ParseObject(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text ?? "")))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                var obj = JObject.Load(reader);
                if (reader.Read()) throw new JsonReaderException("Unexpected content after the JSON object.");
                return obj;
            }
        }

        private static JObject Result(string rc, string userMessage = null)
        {
            var result = new JObject { ["RC"] = rc };
            if (userMessage != null) result["UserMessage"] = userMessage;
            return result;
        }

        /// <summary>The named scalar member of an object as invariant text, or null.</summary>
        private static string Str(JToken parent, string name)
        {
            var value = (parent as JObject)?[name] as JValue;
            return value?.Value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }
    }
}
