// Stand-in for Google's OAuth 2.0 and Admin SDK Directory API servers: a small in-memory HTTP server for local runs and tests.
// Usage: mono GoogleServer.exe <port> <data.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    static JObject data;
    static readonly HashSet<string> codes = new HashSet<string>(), tokens = new HashSet<string>(), refresh = new HashSet<string>();

    static void Main(string[] args)
    {
        data = Parse(File.ReadAllText(args[1]));
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        l.Start();
        Console.WriteLine($"GoogleServer listening on 127.0.0.1:{args[0]}");
        while (true)
        {
            var c = l.GetContext();
            int status;
            try { status = Handle(c); }
            catch (Exception e) { status = Send(c, 500, Err(500, e.Message)); }
            Console.WriteLine($"{c.Request.HttpMethod} {c.Request.RawUrl} -> {status}");
        }
    }

    static int Handle(HttpListenerContext c)
    {
        var req = c.Request;
        var path = req.Url.AbsolutePath;
        var q = req.QueryString;
        var input = req.Headers["Content-Encoding"] == "gzip" ? new GZipStream(req.InputStream, CompressionMode.Decompress) : req.InputStream;
        var body = new StreamReader(input).ReadToEnd();

        if (path == "/o/oauth2/auth")
        {
            // Issues a code at once, with no sign-in or consent page and no check of client_id or
            // redirect_uri, all of which Google's authorization endpoint has.
            var code = New(codes);
            var uri = q["redirect_uri"];
            c.Response.Redirect(uri + (uri.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
            return Send(c, 302, "");
        }
        if (path == "/token")
        {
            var f = HttpUtility.ParseQueryString(body);
            // Client credentials in the form are not checked, whereas Google's token endpoint
            // requires client_id and client_secret.
            var rt = f["grant_type"] == "authorization_code" && codes.Remove(f["code"] ?? "") ? New(refresh)
                : f["grant_type"] == "refresh_token" && refresh.Contains(f["refresh_token"] ?? "") ? f["refresh_token"] : null;
            if (rt == null) return Send(c, 400, "{\"error\":\"invalid_grant\"}");
            // expires_in reads 3600, yet a token issued here stays valid until it is revoked or
            // the server stops; Google's access tokens expire.
            return Send(c, 200, new JObject { ["access_token"] = New(tokens), ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = rt }.ToString());
        }
        if (path == "/revoke")
        {
            var t = q["token"] ?? HttpUtility.ParseQueryString(body)["token"] ?? "";
            tokens.Remove(t); refresh.Remove(t);
            return Send(c, 200, "");
        }

        const string B = "/admin/directory/v1/";
        if (!path.StartsWith(B)) return Send(c, 404, Err(404, "Not Found"));
        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7))) return Send(c, 401, Err(401, "Invalid Credentials"));

        // s: customer/{c}/devices/chromeos[/...], customer/{c}/orgunits, customer/{c}/domains, customers/{key}, users
        var s = path.Substring(B.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
        var m = req.HttpMethod;
        var devices = (JArray)data["chromeosdevices"];
        if (s.Length >= 4 && s[0] == "customer" && s[2] == "devices" && s[3] == "chromeos")
        {
            if (s.Length == 4 && m == "GET") return Send(c, 200, Page(devices, "chromeosdevices", q));
            var b = Parse(body == "" ? "{}" : body);
            if (s.Length == 5 && s[4] == "moveDevicesToOu" && m == "POST")
            {
                foreach (var id in b["deviceIds"] ?? new JArray())
                    if (Device((string)id) is JObject d) d["orgUnitPath"] = q["orgUnitPath"];
                return Send(c, 200, "");
            }
            var dev = Device(s[4]);
            if (dev == null) return Send(c, 404, Err(404, "Resource Not Found: deviceId"));
            if (s.Length == 6 && s[5] == "action" && m == "POST")
            {
                var a = (string)b["action"];
                if (a == "disable") dev["status"] = "DISABLED";
                else if (a == "deprovision") { dev["status"] = "DEPROVISIONED"; dev["deprovisionReason"] = b["deprovisionReason"]; }
                else return Send(c, 400, Err(400, "Invalid Input: action"));
                return Send(c, 200, "");
            }
            if (s.Length == 5 && m == "PUT")
            {
                foreach (var p in b.Properties())
                    if (p.Value.Type != JTokenType.Null) dev[p.Name] = p.Value;
                return Send(c, 200, dev.ToString());
            }
        }
        if (m == "GET")
        {
            if (s.Length == 3 && s[0] == "customer" && s[2] == "orgunits") return Send(c, 200, new JObject { ["organizationUnits"] = data["orgunits"] }.ToString());
            if (s.Length == 3 && s[0] == "customer" && s[2] == "domains") return Send(c, 200, new JObject { ["domains"] = data["domains"] }.ToString());
            if (s.Length == 2 && s[0] == "customers") return Send(c, 200, data["customer"].ToString());
            if (s.Length == 1 && s[0] == "users") return Send(c, 200, Page((JArray)data["users"], "users", q));
        }
        return Send(c, 404, Err(404, "Not Found"));
    }

    // Keeps date strings as sent.
    static JObject Parse(string json) => JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });

    static JObject Device(string id) => data["chromeosdevices"].OfType<JObject>().FirstOrDefault(d => (string)d["deviceId"] == id);

    // One page of items; pageToken is the start index.
    static string Page(JArray items, string name, System.Collections.Specialized.NameValueCollection q)
    {
        int start = int.TryParse(q["pageToken"], out var i) ? i : 0, max = int.TryParse(q["maxResults"], out var n) ? n : 100;
        var o = new JObject { [name] = new JArray(items.Skip(start).Take(max)) };
        if (start + max < items.Count) o["nextPageToken"] = (start + max).ToString();
        return o.ToString();
    }

    static string New(HashSet<string> set) { var v = Guid.NewGuid().ToString("N"); set.Add(v); return v; }

    static string Err(int code, string msg) => new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = msg } }.ToString();

    static int Send(HttpListenerContext c, int status, string json)
    {
        var r = c.Response;
        r.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(json);
        if (json != "") r.ContentType = "application/json; charset=UTF-8";
        r.ContentLength64 = bytes.Length;
        r.OutputStream.Write(bytes, 0, bytes.Length);
        r.Close();
        return status;
    }
}
