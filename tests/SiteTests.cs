/*
 * Opens the monitoring and test pages, then queries WS_Chatmonitoring for live chats seeded by
 * LiveChats, either all of them or filtered by a Username query parameter. Service posts an empty
 * JSON body and unwraps the answer's message and data envelope. The last test posts to
 * linkedincallback and reads back the row it logs.
 */
using Newtonsoft.Json.Linq;

public class SiteTests
{
    [Fact]
    public async Task ChatMonitoring_page_opens()
    {
        string page = await Backend.Http.GetStringAsync("/ChatMonitoring.aspx");
        Assert.Contains("id=\"form1\"", page);
    }

    [Fact]
    public async Task Test_page_opens()
    {
        string page = await Backend.Http.GetStringAsync("/test.aspx");
        Assert.Contains("id=\"form1\"", page);
    }

    static void LiveChats()
    {
        Backend.Exec("DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login");
        // Alice holds S1 and S2, bob S3 and o'brien S4. Alice's row with a NULL Sessionid is not
        // counted in the expectations below. The doubled quote stores o'brien.
        Backend.Exec(@"INSERT INTO Chat_Mapping_Master (AgentSessionid, Sessionid, CreateDate, Agent_Connectionid, Agent_name) VALUES
            ('A1', NULL, GETDATE(), 'ac1', 'alice'), ('A1', 'S1', GETDATE(), 'ac1', 'alice'), ('A1', 'S2', GETDATE(), 'ac1', 'alice'),
            ('B1', 'S3', GETDATE(), 'bc1', 'bob'), ('Q1', 'S4', GETDATE(), 'qc1', 'o''brien')");
        Backend.Exec(@"INSERT INTO Client_chat_Login (Emailid, Name, Connection_id, Sessionid, StartDate, CID, ChatType) VALUES
            ('v1@x.example', 'Vera', 'vc1', 'S1', GETDATE(), 1, 'CHAT'), ('v2@x.example', 'Vic', 'vc2', 'S2', GETDATE(), 1, 'CHAT'),
            ('v3@x.example', 'Val', 'vc3', 'S3', GETDATE(), 2, 'CHAT'), ('v4@x.example', 'Vin', 'vc4', 'S4', GETDATE(), 2, 'CHAT')");
    }

    static async Task<JArray> Service(string method)
    {
        // The method name may carry a query string such as ?Username=alice. The status is expected
        // to be "101" on every call.
        JObject answer = JObject.Parse(await Backend.PostJson("/WS_Chatmonitoring.asmx/" + method, "{}"));
        Assert.Equal("101", (string)answer["message"]);
        return (JArray)answer["data"];
    }

    [Fact]
    public async Task GetAgentDetail_lists_live_chats_per_agent()
    {
        LiveChats();
        JArray all = await Service("GetAgentDetail");
        // One entry per live session, four in all, across the three agents.
        Assert.Equal(4, all.Count);
        JArray alice = await Service("GetAgentDetail?Username=alice");
        Assert.Equal(new[] { "Vera", "Vic" }, alice.Select(r => (string)r["Name"]).OrderBy(n => n));
        Assert.Equal(new[] { 1, 2 }, alice.Select(r => (int)r["SrNo"]).OrderBy(n => n));
        // Chats just started, so hours and minutes are 0. Parts are not zero-padded, for example
        // 0:0:5.
        Assert.All(alice, r => Assert.Matches(@"^0:0:\d+$", (string)r["Duration"]));
        Assert.Equal("ac1", (string)alice[0]["AgentConnectionId"]);
        Assert.Equal(7, (int)alice[0]["pid"]);
    }

    [Fact]
    public async Task GetAgentStatusDetail_counts_each_agents_chats()
    {
        LiveChats();
        JArray all = await Service("GetAgentStatusDetail");
        // ClientsActive counts sessions per agent, so alice has 2 and bob has 1.
        Assert.Equal(2, (int)all.Single(r => (string)r["Agent_name"] == "alice")["ClientsActive"]);
        Assert.Equal(1, (int)all.Single(r => (string)r["Agent_name"] == "bob")["ClientsActive"]);
        JArray bob = await Service("GetAgentStatusDetail?Username=bob");
        Assert.Single(bob);
    }

    [Fact]
    public async Task Username_with_a_quote_still_answers()
    {
        LiveChats();
        // A quote in the Username still matches o'brien's single chat.
        Assert.Equal("Vin", (string)(await Service("GetAgentDetail?Username=o'brien")).Single()["Name"]);
        Assert.Equal(1, (int)(await Service("GetAgentStatusDetail?Username=o'brien")).Single()["ClientsActive"]);
    }

    [Fact]
    public async Task Linkedincallback_logs_body_and_headers()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/linkedincallback.aspx?CID=5&USR=u42") { Content = new StringContent("{\"lead\":\"it's new\"}", System.Text.Encoding.UTF8, "application/json") };
        request.Headers.Add("X-Li-Signature", "abc");
        Assert.True((await Backend.Http.SendAsync(request)).IsSuccessStatusCode);
        // The Headers text ends with USR followed by the query value, here USRu42.
        var log = Backend.Query("SELECT json_Data, Headers FROM FacebookWebHook_Log WHERE Headers LIKE '%USRu42'");
        Assert.Equal("{\"lead\":\"it's new\"}", (string)log.Rows[0]["json_Data"]);
        // Each header is written as name:value followed by ##.
        Assert.Contains("X-Li-Signature:abc##", (string)log.Rows[0]["Headers"]);
    }
}
