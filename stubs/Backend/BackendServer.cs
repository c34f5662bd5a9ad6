// Stand-in for the maker's servers, written from the app's own client code that calls them:
// OAuth 2 (authorization code, token, refresh, shared-login token exchange, logout), user data,
// stub users, plans and receipts, student-pass redemption and coupons, cloud storage with version
// identifiers, the profile service, the user backend (students, groups) and milestone events.
// State is kept in memory, seeded from seed.json. Sign-in is a plain stand-in: the authorization
// endpoint signs in the seeded account and redirects at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TellaRel.Backend.Stub
{
    public sealed class BackendServer : IDisposable
    {
        private sealed class Session
        {
            public string User;
            public DateTime Expires;
        }

        private sealed class StoredFile
        {
            public byte[] Data;
            public JObject Metadata;
            public string Identifier;
            public DateTime Updated;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly JObject seed;
        private readonly Dictionary<string, JObject> accounts = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Session> accessTokens = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly Dictionary<(string, string), string> idTokens = new Dictionary<(string, string), string>();
        private readonly Dictionary<string, List<JObject>> coupons = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        private readonly Dictionary<string, List<JObject>> profiles = new Dictionary<string, List<JObject>>();
        private readonly List<JObject> groups;
        private int version;

        /// <summary>What the server received as milestone events, oldest first.</summary>
        public readonly List<JObject> Events = new List<JObject>();

        /// <summary>Seconds an access token lives; the seed sets it.</summary>
        public int TokenLifetimeSeconds { get; set; }

        /// <summary>The login of the account the authorization endpoint signs in, unless the URL names one.</summary>
        public string SignInAccount { get; set; }

        public int Port { get; }

        public BackendServer(int port, string seedPath = null)
        {
            seed = JObject.Parse(File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
            foreach (JObject account in seed["accounts"]) accounts[(string)account["uuid"]] = (JObject)account.DeepClone();
            groups = seed["groups"].Select(g => (JObject)g.DeepClone()).ToList();
            foreach (var owned in (JObject)seed["profiles"]) profiles[owned.Key] = owned.Value.Select(p => (JObject)p.DeepClone()).ToList();
            TokenLifetimeSeconds = (int)seed["tokenLifetimeSeconds"];
            SignInAccount = (string)seed["signInAccount"];
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public readonly object Body;

            public HttpError(int status, object body) : base(status.ToString())
            {
                Status = status;
                Body = body;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 200;
            byte[] body;
            try
            {
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                object result;
                lock (gate)
                    result = Route(request, response, text);
                body = result as byte[] ?? Encoding.UTF8.GetBytes(result is string s ? s : JsonConvert.SerializeObject(result));
            }
            catch (HttpError e)
            {
                status = e.Status;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e.Body));
            }
            catch (Exception e)
            {
                status = 500;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { errorCode = 5000, message = e.Message }));
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + (status == 200 && response.StatusCode == 302 ? 302 : status));
            try
            {
                if (response.StatusCode != 302) response.StatusCode = status;
                if (response.ContentType == null) response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        private object Route(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var method = request.HttpMethod;
            var query = request.QueryString;

            if (path == "/oauth/authorize" && method == "GET") return Authorize(query, response);
            if (path == "/oauth/token" && method == "POST") return Token(Form(body));
            if (path == "/api/users/stub" && method == "POST") return IssueTokens(CreateStubUser());

            var user = Authenticated(request);
            if (path == "/oauth/logout" && method == "POST")
            {
                foreach (var token in accessTokens.Where(t => t.Value.User == user).Select(t => t.Key).ToList()) accessTokens.Remove(token);
                foreach (var token in refreshTokens.Where(t => t.Value == user).Select(t => t.Key).ToList()) refreshTokens.Remove(token);
                return new { status = "logged out" };
            }
            if (parts.Length >= 3 && parts[0] == "api" && parts[1] == "users")
            {
                var id = parts[2];
                if (id == "stub" && parts.Length == 4 && parts[3] == "migrate" && method == "POST") return MigrateStubUser(user, JObject.Parse(body));
                if (id != user) throw new HttpError(403, new { errorCode = 4030, key = "forbidden" });
                var tail = parts.Length > 3 ? parts[3] : "";
                if (tail == "" && method == "GET") return UserData(user);
                if (tail == "email" && method == "GET") return new { email = (string)accounts[user]["email"] };
                if (tail == "social" && method == "GET") return new { social = false, subscriber = ActiveSubscriptions(user).Any() };
                if (tail == "receipts" && method == "POST") return SaveReceipt(user, JObject.Parse(body));
                if (tail == "reports" && method == "POST") return new { status = "received" };
                if (tail == "studentpass" && method == "GET") return StudentPass(user);
            }
            if (path == "/api/plans" && method == "GET")
                return seed["plans"].Where(p => p["features"].Any(f => (string)f == query["feature"])).ToList();
            if (path == "/api/subtitles" && method == "GET") throw new HttpError(404, new { errorCode = 4043, key = "subtitles_not_found" });
            if (parts.Length == 4 && parts[0] == "api" && parts[1] == "studentpasses" && parts[3] == "redeem" && method == "POST")
                return Redeem(user, parts[2], (string)JObject.Parse(body)["token"]);
            if (path == "/api/events" && method == "POST")
            {
                Events.Add(JObject.Parse(body));
                return new { status = "received" };
            }
            if (parts.Length >= 1 && parts[0] == "storage") return Storage(user, string.Join("/", parts.Skip(1)), method, request, response, body);
            if (parts.Length >= 1 && parts[0] == "profiles") return Profiles(user, parts.Length > 1 ? parts[1] : null, method, body);
            if (parts.Length == 2 && parts[0] == "students") return Student(user, parts[1], method, body);
            if (path == "/groups" && method == "GET") return groups.Where(g => (string)g["teacher"] == user || g["profiles"].Any(p => ProfilesOf(user).Any(o => (string)o["id"] == (string)p["id"]))).ToList();
            throw new HttpError(404, new { errorCode = 4040, key = "not_found" });
        }

        // ---- OAuth ----

        private object Authorize(System.Collections.Specialized.NameValueCollection query, HttpListenerResponse response)
        {
            var login = query["login_hint"] ?? SignInAccount;
            var account = accounts.Values.FirstOrDefault(a => (string)a["login"] == login) ?? throw new HttpError(404, new { error = "unknown_account" });
            var code = NewSecret();
            codes[code] = (string)account["uuid"];
            var redirect = query["redirect_uri"] ?? throw new HttpError(400, new { error = "invalid_request" });
            response.StatusCode = 302;
            response.RedirectLocation = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? "");
            response.ContentType = "text/html";
            return "<html><body>Signed in as " + account["username"] + "</body></html>";
        }

        private object Token(Dictionary<string, string> form)
        {
            form.TryGetValue("grant_type", out var grant);
            string user;
            switch (grant)
            {
                case "authorization_code":
                    // The code is removed on first use, but this stub checks neither client_id nor
                    // redirect_uri, and a code never expires, whereas under RFC 6749 the server
                    // confirms the redirect_uri given at authorization and keeps codes
                    // short-lived.
                    if (!codes.Remove(form.GetValueOrDefault("code") ?? "", out user)) throw new HttpError(400, new { error = "invalid_grant" });
                    break;
                case "refresh_token":
                    if (!refreshTokens.Remove(form.GetValueOrDefault("refresh_token") ?? "", out user)) throw new HttpError(400, new { error = "invalid_grant" });
                    break;
                case "urn:ietf:params:oauth:grant-type:token-exchange":
                    // This stub ignores subject_token_type, which RFC 8693 requires in a
                    // token-exchange request, and only matches the id token and device secret
                    // issued together by IssueTokens; the pair stays valid after use.
                    if (!idTokens.TryGetValue((form.GetValueOrDefault("subject_token") ?? "", form.GetValueOrDefault("device_secret") ?? ""), out user))
                        throw new HttpError(400, new { error = "invalid_grant" });
                    break;
                default:
                    throw new HttpError(400, new { error = "unsupported_grant_type" });
            }
            return IssueTokens(user);
        }

        private object IssueTokens(string user)
        {
            var expires = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);
            var access = Jwt(user, expires);
            var idToken = Jwt(user, DateTime.UtcNow.AddDays(30));
            var deviceSecret = NewSecret();
            var refresh = NewSecret();
            accessTokens[access] = new Session { User = user, Expires = expires };
            refreshTokens[refresh] = user;
            idTokens[(idToken, deviceSecret)] = user;
            return new
            {
                access_token = access,
                refresh_token = refresh,
                id_token = idToken,
                device_secret = deviceSecret,
                token_type = "Bearer",
                expires_in = TokenLifetimeSeconds
            };
        }

        private static string Jwt(string user, DateTime expires)
        {
            static string Encode(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(new { sub = user, exp = new DateTimeOffset(expires).ToUnixTimeSeconds(), jti = NewSecret() }) + ".";
        }

        private static string NewSecret() => Guid.NewGuid().ToString("N");

        /// <summary>The user of the bearer token; 401 for a missing, unknown or expired one.</summary>
        private string Authenticated(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            var token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
            if (!accessTokens.TryGetValue(token, out var session))
                throw new HttpError(401, new { errorCode = 4010, key = "unauthorized" });
            if (session.Expires <= DateTime.UtcNow)
                throw new HttpError(401, new { errorCode = 4011, key = "token_expired" });
            return session.User;
        }

        private static Dictionary<string, string> Form(string body)
            => body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

        // ---- users, plans, student passes ----

        private string CreateStubUser()
        {
            var uuid = Guid.NewGuid().ToString();
            accounts[uuid] = new JObject
            {
                ["uuid"] = uuid, ["login"] = "stub-" + uuid, ["username"] = "", ["email"] = "", ["type"] = "STUB",
                ["subscriptions"] = new JArray(), ["features"] = new JArray()
            };
            return uuid;
        }

        private object MigrateStubUser(string user, JObject request)
        {
            var source = (string)request["sourceUserId"];
            if (!accounts.TryGetValue(source, out var stub) || (string)stub["type"] != "STUB") throw new HttpError(404, new { errorCode = 4044, key = "stub_user_not_found" });
            var destination = (string)request["destinationUserId"];
            if (destination != user) throw new HttpError(403, new { errorCode = 4030, key = "forbidden" });
            foreach (var file in files.Where(f => f.Key.StartsWith(source + "/")).ToList())
            {
                files.Remove(file.Key);
                files[destination + file.Key.Substring(source.Length)] = file.Value;
            }
            if (profiles.Remove(source, out var list)) ProfilesOf(destination).AddRange(list);
            accounts.Remove(source);
            return new { status = "migrated" };
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private IEnumerable<JToken> ActiveSubscriptions(string user)
            => accounts[user]["subscriptions"].Where(s => (string)s["status"] == "ACTIVE" && (long)s["expires"] > Now);

        private List<JObject> CouponsOf(string user) => coupons.TryGetValue(user, out var list) ? list : coupons[user] = new List<JObject>();

        private object UserData(string user)
        {
            var account = accounts[user];
            var validCoupons = CouponsOf(user).Where(c => (long)c["expires"] > Now).ToList();
            var features = account["features"].Select(f => (string)f)
                .Concat(ActiveSubscriptions(user).SelectMany(s => seed["plans"].Where(p => (string)p["planCode"] == (string)s["planCode"]).SelectMany(p => p["features"].Select(f => (string)f))))
                .Concat(validCoupons.SelectMany(c => c["featureCoupon"]["features"]?.Select(f => (string)f) ?? Enumerable.Empty<string>()))
                .Distinct().ToList();
            return new
            {
                user = new { uuid = user, username = (string)account["username"], email = (string)account["email"], type = (string)account["type"] },
                subscriptions = account["subscriptions"],
                features,
                featureCoupons = CouponsOf(user)
            };
        }

        private object SaveReceipt(string user, JObject request)
        {
            var receipts = (JArray)(accounts[user]["receipts"] ??= new JArray());
            receipts.Add(request);
            return new { status = "saved" };
        }

        private object Redeem(string user, string teacher, string token)
        {
            var enrollment = seed["enrollments"].FirstOrDefault(e => (string)e["teacherUuid"] == teacher && (string)e["token"] == token)
                             ?? throw new HttpError(404, new { errorCode = 4041, key = "student_pass_invalid_enrollment" });
            if ((int)enrollment["remainingRedemptions"] <= 0) throw new HttpError(409, new { errorCode = 4091, key = "student_pass_no_redemptions_left" });
            enrollment["remainingRedemptions"] = (int)enrollment["remainingRedemptions"] - 1;
            var created = Now;
            var expires = created + (long)TimeSpan.FromDays((int)enrollment["redemptionLength"]).TotalMilliseconds;
            var featureCoupon = (JObject)enrollment["coupon"].DeepClone();
            featureCoupon["remainingRedemptions"] = enrollment["remainingRedemptions"];
            featureCoupon["redemptionLength"] = enrollment["redemptionLength"];
            featureCoupon["redemptionUnit"] = enrollment["redemptionUnit"];
            featureCoupon["owner"] = new JObject { ["type"] = "TEACHER", ["id"] = teacher };
            featureCoupon["startTime"] = created;
            var usage = NewSecret();
            featureCoupon["featureCouponUsageId"] = usage;
            CouponsOf(user).Add(new JObject { ["featureCoupon"] = featureCoupon, ["created"] = created, ["expires"] = expires });
            return new
            {
                featureCoupon,
                token = new { featureCouponUsageId = usage, owner = featureCoupon["owner"], token, type = "STUDENT_PASS", created, expires }
            };
        }

        private object StudentPass(string user)
            => CouponsOf(user).Where(c => (string)c["featureCoupon"]["type"] == "STUDENT_PASS").OrderByDescending(c => (long)c["expires"]).FirstOrDefault()
               ?? throw new HttpError(404, new { errorCode = 4042, key = "student_pass_not_found" });

        // ---- cloud storage ----

        private object Storage(string user, string path, string method, HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var key = user + "/" + path;
            files.TryGetValue(key, out var file);
            switch (method)
            {
                case "GET" when request.QueryString["metadata"] != null:
                    return Describe(path, file ?? throw new HttpError(404, new { errorCode = 4045, key = "file_not_found" }));
                case "GET":
                    if (file == null) throw new HttpError(404, new { errorCode = 4045, key = "file_not_found" });
                    response.ContentType = "application/octet-stream";
                    response.Headers["X-Identifier"] = file.Identifier;
                    response.Headers["X-Metadata"] = file.Metadata.ToString(Formatting.None);
                    return file.Data;
                case "PUT":
                    var expected = request.Headers["X-Identifier"] ?? "";
                    if ((file == null && expected != "") || (file != null && expected != file.Identifier))
                        throw new HttpError(409, new { errorCode = 4092, key = "version_conflict", identifier = file?.Identifier });
                    file = new StoredFile
                    {
                        Data = Convert.FromBase64String(body),
                        Metadata = JObject.Parse(request.Headers["X-Metadata"] ?? "{}"),
                        Identifier = "v" + (++version),
                        Updated = DateTime.UtcNow
                    };
                    files[key] = file;
                    return Describe(path, file);
                case "DELETE":
                    if (file == null) throw new HttpError(404, new { errorCode = 4045, key = "file_not_found" });
                    files.Remove(key);
                    return new { status = "deleted" };
            }
            throw new HttpError(405, new { errorCode = 4050, key = "method_not_allowed" });
        }

        private static object Describe(string path, StoredFile file)
            => new { path, identifier = file.Identifier, metadata = file.Metadata, size = file.Data.Length, updated = file.Updated.ToString("o") };

        // ---- profiles, students, groups ----

        private List<JObject> ProfilesOf(string user) => profiles.TryGetValue(user, out var list) ? list : profiles[user] = new List<JObject>();

        private object Profiles(string user, string id, string method, string body)
        {
            var list = ProfilesOf(user);
            var existing = id == null ? null : list.FirstOrDefault(p => (string)p["id"] == id) ?? throw new HttpError(404, new { errorCode = 4046, key = "profile_not_found" });
            switch (method)
            {
                case "GET" when id == null:
                    return list;
                case "GET":
                    return existing;
                case "POST" when id == null:
                    var created = JObject.Parse(body);
                    if (string.IsNullOrEmpty((string)created["id"])) created["id"] = Guid.NewGuid().ToString();
                    if (list.Any(p => (string)p["id"] == (string)created["id"])) throw new HttpError(409, new { errorCode = 4093, key = "profile_exists" });
                    list.Add(created);
                    return created;
                case "PUT" when existing != null:
                    existing.Merge(JObject.Parse(body));
                    existing["id"] = id;
                    return existing;
                case "DELETE" when existing != null:
                    list.Remove(existing);
                    return new { status = "deleted" };
            }
            throw new HttpError(405, new { errorCode = 4050, key = "method_not_allowed" });
        }

        private object Student(string user, string id, string method, string body)
        {
            var profile = ProfilesOf(user).FirstOrDefault(p => (string)p["id"] == id) ?? throw new HttpError(404, new { errorCode = 4047, key = "student_not_found" });
            if (method == "PUT") profile["nickname"] = (string)JObject.Parse(body)["userName"];
            return new { id, userName = (string)profile["nickname"] };
        }
    }
}
