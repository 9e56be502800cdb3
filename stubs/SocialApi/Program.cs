// Stand-in for the Facebook Graph API and the Twitter API, which can't be reached from here: the calls that
// fbClass and the twitter class make, over the pages, users and Twitter accounts of a JSON data file.
// A wrong token gets Graph's error body (HTTP 400); a Twitter request whose OAuth 1.0a signature does not
// match its account's keys gets 401. GET /sent lists what was received.
// Usage: SocialApi <data.json> --urls http://127.0.0.1:5081
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

JsonObject data = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
var sent = new JsonArray();
var comments = new HashSet<string>((data["comments"]?.AsArray() ?? new JsonArray()).Select(c => (string)c));
var posts = new HashSet<string>((data["posts"]?.AsArray() ?? new JsonArray()).Select(p => (string)p));
var gate = new object();
int counter = 0;

var app = WebApplication.CreateBuilder(args.Skip(1).ToArray()).Build();

JsonNode Page(string token)
{
    return data["pages"]?.AsArray().FirstOrDefault(p => (string)p["access_token"] == token);
}

IResult GraphError(string message, int code)
{
    // The fbtrace_id here is the same for every error, whereas Graph returns a different trace id
    // for each failed request.
    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "OAuthException", ["code"] = code, ["fbtrace_id"] = "stand-in" } }, statusCode: 400);
}

IResult Record(JsonObject entry, JsonObject answer)
{
    lock (gate)
    {
        sent.Add(entry);
    }
    return Results.Json(answer);
}

app.MapGet("/sent", () =>
{
    lock (gate)
    {
        return Results.Text(sent.ToJsonString(), "application/json");
    }
});

app.MapPost("/v4.0/me/messages", async (HttpRequest request) =>
{
    JsonNode page = Page(request.Query["access_token"]);
    JsonNode body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if (page == null)
    {
        return GraphError("Invalid OAuth access token.", 190);
    }
    string recipient = (string)body["recipient"]?["id"];
    if (body["sender_action"] != null)
    {
        return Record(new JsonObject { ["kind"] = "typing", ["page"] = (string)page["id"], ["recipient"] = recipient, ["action"] = (string)body["sender_action"] }, new JsonObject { ["recipient_id"] = recipient });
    }
    return Record(new JsonObject { ["kind"] = "message", ["page"] = (string)page["id"], ["recipient"] = recipient, ["text"] = (string)body["message"]?["text"] }, new JsonObject { ["recipient_id"] = recipient, ["message_id"] = "m_" + Interlocked.Increment(ref counter) });
});

app.MapPost("/{id}/comments", async (string id, HttpRequest request) =>
{
    JsonNode page = Page(request.Query["access_token"]);
    JsonNode body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if (page == null)
    {
        return GraphError("Invalid OAuth access token.", 190);
    }
    string newId;
    lock (gate)
    {
        if (!posts.Contains(id) && !comments.Contains(id))
        {
            return GraphError("Unsupported post request. Object with ID '" + id + "' does not exist.", 100);
        }
        newId = id + "_" + Interlocked.Increment(ref counter);
        comments.Add(newId);
    }
    return Record(new JsonObject { ["kind"] = "comment", ["page"] = (string)page["id"], ["parent"] = id, ["id"] = newId, ["text"] = (string)body["message"] }, new JsonObject { ["id"] = newId });
});

app.MapGet("/v4.0/{user}/accounts", (string user, HttpRequest request) =>
{
    string token = request.Query["access_token"];
    var pages = data["pages"]?.AsArray().Where(p => (string)p["owner"] == user).ToList() ?? new List<JsonNode>();
    if (!pages.Any(p => (string)p["access_token"] == token || (p["old_tokens"]?.AsArray().Any(t => (string)t == token) ?? false)))
    {
        return GraphError("Invalid OAuth access token.", 190);
    }
    var list = new JsonArray(pages.Select(p => (JsonNode)new JsonObject { ["access_token"] = (string)p["access_token"], ["id"] = (string)p["id"], ["name"] = (string)p["name"] }).ToArray());
    return Record(new JsonObject { ["kind"] = "accounts", ["user"] = user }, new JsonObject { ["data"] = list });
});

app.MapGet("/{id}", (string id, HttpRequest request) =>
{
    JsonNode page = Page(request.Query["access_token"]);
    if (page == null)
    {
        return GraphError("Invalid OAuth access token.", 190);
    }
    // Any known page token can delete any listed comment, whereas Graph also requires the token's
    // page to have rights over that comment.
    if (request.Query["method"] == "delete")
    {
        lock (gate)
        {
            if (!comments.Remove(id))
            {
                return GraphError("Unsupported delete request. Object with ID '" + id + "' does not exist.", 100);
            }
        }
        return Record(new JsonObject { ["kind"] = "delete", ["page"] = (string)page["id"], ["id"] = id }, new JsonObject { ["success"] = true });
    }
    JsonNode user = data["users"]?.AsArray().FirstOrDefault(u => (string)u["id"] == id);
    if (user == null)
    {
        return GraphError("Unsupported get request. Object with ID '" + id + "' does not exist.", 100);
    }
    // The fields query parameter is ignored and these three fields always come back, whereas Graph
    // returns the fields the request names.
    return Results.Json(new JsonObject { ["first_name"] = (string)user["first_name"], ["last_name"] = (string)user["last_name"], ["id"] = id });
});

app.MapPost("/1.1/direct_messages/{**action}", async (string action, HttpRequest request) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    var form = request.HasFormContentType ? System.Web.HttpUtility.ParseQueryString(body) : new System.Collections.Specialized.NameValueCollection();
    JsonNode account = Signed(request, form);
    if (account == null)
    {
        return Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = 32, ["message"] = "Could not authenticate you." }) }, statusCode: 401);
    }
    if (action == "indicate_typing.json")
    {
        lock (gate)
        {
            sent.Add(new JsonObject { ["kind"] = "dm_typing", ["account"] = (string)account["id"], ["recipient"] = form["recipient_id"] });
        }
        return Results.NoContent();
    }
    JsonNode message = JsonNode.Parse(body)["event"]["message_create"];
    return Record(new JsonObject { ["kind"] = "dm", ["account"] = (string)account["id"], ["recipient"] = (string)message["target"]["recipient_id"], ["text"] = (string)message["message_data"]["text"] },
        new JsonObject { ["event"] = new JsonObject { ["type"] = "message_create", ["id"] = Interlocked.Increment(ref counter).ToString(), ["message_create"] = message.DeepClone() } });
});

// Checks the OAuth 1.0a HMAC-SHA1 signature of a request against the keys of the account it names.
JsonNode Signed(HttpRequest request, System.Collections.Specialized.NameValueCollection form)
{
    string header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("OAuth "))
    {
        return null;
    }
    var oauth = header.Substring(6).Split(',').Select(p => p.Trim().Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Trim('"')));
    JsonNode account = data["twitter"]?.AsArray().FirstOrDefault(a => (string)a["consumer_key"] == oauth.GetValueOrDefault("oauth_consumer_key") && (string)a["access_token"] == oauth.GetValueOrDefault("oauth_token"));
    if (account == null)
    {
        return null;
    }
    var parameters = oauth.Where(p => p.Key != "oauth_signature").Select(p => (p.Key, p.Value)).ToList();
    parameters.AddRange(request.Query.Select(q => (q.Key, q.Value.ToString())));
    parameters.AddRange(form.AllKeys.Select(k => (k, form[k])));
    string normalized = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2)).OrderBy(p => p, StringComparer.Ordinal));
    string url = request.Scheme + "://" + request.Host + request.Path;
    string baseString = request.Method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(normalized);
    using var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString((string)account["consumer_secret"]) + "&" + Uri.EscapeDataString((string)account["access_token_secret"])));
    string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
    return expected == oauth.GetValueOrDefault("oauth_signature") ? account : null;
}

app.Run();
