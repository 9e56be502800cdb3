using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The running program (./test.sh starts it): its pages over HTTP, its hub over SignalR, its database
// through the SQL Server stand-in.
static class Backend
{
    public const string Url = "http://127.0.0.1:8080";

    public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(90) };

    public static DataTable Query(string sql)
    {
        using var connection = new SqlConnection("Data Source=127.0.0.1,14330;Initial Catalog=Backend;User ID=sa;Password=x;Encrypt=false");
        var table = new DataTable();
        new SqlDataAdapter(sql, connection).Fill(table);
        return table;
    }

    public static void Exec(string sql)
    {
        Query(sql);
    }

    // An ASMX or page method called the way the browser's script calls it: POST JSON, answer in "d".
    public static async Task<string> PostJson(string path, string json)
    {
        HttpResponseMessage response = await Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return (string)JObject.Parse(body)["d"];
    }
}

// One SignalR client on hub "Client", recording every call the hub makes to it.
sealed class HubClient : IDisposable
{
    public readonly HubConnection Connection;
    public readonly IHubProxy Hub;
    readonly ConcurrentQueue<(string Name, IList<JToken> Args)> calls = new();

    HubClient(Dictionary<string, string> query)
    {
        Connection = new HubConnection(Backend.Url, query);
        Hub = Connection.CreateHubProxy("Client");
        foreach (string name in new[] { "broadcastMessage", "OmniMessage", "OmniBroadcast", "ConnectionUpdate", "GetKeyPressEventFromAgent", "OmniMessageKeyPress", "DisposeByAgent" })
        {
            Hub.Subscribe(name).Received += args => calls.Enqueue((name, args));
        }
    }

    public string Id => Connection.ConnectionId;

    public static async Task<HubClient> Connect(params (string Key, string Value)[] query)
    {
        var client = new HubClient(query.ToDictionary(q => q.Key, q => q.Value));
        await client.Connection.Start(new LongPollingTransport());
        return client;
    }

    public async Task<IList<JToken>> WaitFor(string name, Func<IList<JToken>, bool> match = null)
    {
        for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; await Task.Delay(100))
        {
            var call = calls.FirstOrDefault(c => c.Name == name && (match == null || match(c.Args)));
            if (call.Name != null) return call.Args;
        }
        throw new TimeoutException(name + " never came; got: " + string.Join(", ", calls.Select(c => c.Name)));
    }

    // An agent's reply (OnetoOneClient) to a session, through the visitor's connection or the page or account.
    public Task Reply(string chatType, string message, string to, string via)
    {
        var reply = new { ChatType = chatType, Message = message, Connectionid = via, sessionid = to, AgentSessionid = "A1", AgentConnectionid = Id, PID = "7", ip = "" };
        return Hub.Invoke("OnetoOneClient", JObject.FromObject(reply).ToString());
    }

    public IEnumerable<IList<JToken>> Calls(string name)
    {
        return calls.Where(c => c.Name == name).Select(c => c.Args);
    }

    public void Dispose()
    {
        Connection.Stop(TimeSpan.FromSeconds(2));
    }
}
