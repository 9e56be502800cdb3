/*
 * Drives the running site end to end. Each test seeds or reads rows through Backend, then
 * exercises the site by loading pages, calling the hub or posting to the webhook. It then checks
 * the rendered HTML, the rows written, and the outgoing calls listed at /sent. PostBack replays a
 * Web Forms button click by copying the hidden fields of the page fetched just before it, so every
 * click needs a freshly loaded page. Agent clears the chat mapping, login and message tables
 * before connecting, so each hub test starts with no sessions.
 */
using System.Data;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

// The Facebook pages, the agent's replies and typing on Facebook and Twitter, and the Messenger webhook,
// against the social API stand-in.
public class SocialTests
{
    static async Task<JArray> Sent()
    {
        // The /sent log lives on port 5081, not under Backend.Http's base address, so the absolute
        // URL is needed here.
        return JArray.Parse(await Backend.Http.GetStringAsync("http://127.0.0.1:5081/sent"));
    }

    static async Task<JToken> SentWhere(string kind, string field, string value)
    {
        // Returns the newest logged call of that kind whose field equals value, or null when none
        // matches. Taking the last one means an identical send from an earlier test cannot be
        // returned instead.
        return (await Sent()).LastOrDefault(s => (string)s["kind"] == kind && (string)s[field] == value);
    }

    // A postback of the page's form, as the browser sends it when a button is clicked.
    static async Task<string> PostBack(string page, string target, params (string Name, string Value)[] fields)
    {
        // Collects every hidden input with its HTML-decoded value, but only inputs rendered with
        // exactly this attribute order and self-closing form. Any existing __EVENTTARGET is
        // dropped so that the one added next is the only one posted.
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\" />")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).Where(f => f.Key != "__EVENTTARGET").ToList();
        // The target is the clicked control's UniqueID, and the extra fields, such as a text box's
        // value, are posted alongside it.
        form.Add(new("__EVENTTARGET", target));
        form.AddRange(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
        // The form's action is relative and HTML-encoded, so it is decoded (&amp; back to &) and
        // appended under /ChatNotifications/, the folder Detail's pages are served from.
        string action = WebUtility.HtmlDecode(Regex.Match(page, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
        var response = await Backend.Http.PostAsync("/ChatNotifications/" + action, new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    static string Detail(string post)
    {
        return "/ChatNotifications/viewitemdetails.aspx?PostId=" + post;
    }

    static string Alert(string page)
    {
        // Takes the first alert('...') in the response and unescapes its text. With no alert, the
        // empty group yields an empty string.
        return Regex.Unescape(Regex.Match(page, @"alert\('([^']*)'\)").Groups[1].Value);
    }

    [Fact]
    public async Task Posts_page_lists_published_posts_newest_first()
    {
        // Resets both P1 comments to unseen, because the post page test marks them seen and tests
        // run in no fixed order. This makes P1's unseen badge read 2.
        Backend.Exec("UPDATE Facebook_Comments SET IsSeen = 0 WHERE Comment_Id IN ('P1_C1', 'P1_C2')");
        string page = await Backend.Http.GetStringAsync("/fbposts.aspx");
        Assert.DoesNotContain("Draft post", page);
        // The newer post must render first, so the video post's text has to come before the shop
        // post's.
        Assert.True(page.IndexOf("Watch this") < page.IndexOf("Our new shop"));
        Assert.Matches("<source src='http://img.example/p2.mp4' type='video/mp4'></video>", page);
        Assert.Matches("PostId=P1'>\\s*<img[^>]*src=\"http://img.example/p1.jpg\"", page);
        // A nonzero unseen count renders with an empty display style, so the badge is shown.
        Assert.Matches("<span class=\"likes\">2</span>\\s*<span class=\"comments\">2</span>\\s*<span class=\"unseen\" style='display:'>2</span>", page);
        // A zero count renders with display:none, so the badge is hidden.
        Assert.Matches("<span class=\"unseen\" style='display:none'>0</span>", page);
    }

    [Fact]
    public async Task Post_page_shows_comments_replies_likers_and_marks_them_seen()
    {
        Backend.Exec("UPDATE Facebook_Comments SET IsSeen = 0 WHERE Comment_Id IN ('P1_C1', 'P1_C2')");
        string page = await Backend.Http.GetStringAsync(Detail("P1"));
        Assert.Contains(">Shop Page</span>", page);
        Assert.Contains(">Our new shop</span>", page);
        Assert.Contains("Created on: ", page);
        Assert.Matches("When do you open\\?</span>[\\s\\S]*<div class=\"reply\">\\s*<b>Shop Page</b>\\s*<span class=\"text\">Monday at nine", page);
        Assert.Contains("<span class=\"liker\">Fan Three</span>", page);
        Assert.DoesNotContain("<b>Fan Three</b>", page);
        // Opening a post page marks all of its comments seen, so afterwards the posts list shows
        // no visible badge.
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Facebook_Comments WHERE Post_Id = 'P1' AND IsSeen = 0").Rows.Count);
        Assert.DoesNotMatch("style='display:'>", await Backend.Http.GetStringAsync("/fbposts.aspx"));
    }

    [Fact]
    public async Task Posting_a_comment_sends_and_stores_it()
    {
        string page = await Backend.Http.GetStringAsync(Detail("P1"));
        // postComment is the top-level comment button, and txtCommentBox is the text box it posts.
        string answer = await PostBack(page, "postComment", ("txtCommentBox", "Great news"));
        Assert.Equal("sucessfully comment on Facebook", Alert(answer));
        JToken sent = await SentWhere("comment", "text", "Great news");
        Assert.Equal("P1", (string)sent["parent"]);
        // The id the social API returned becomes the stored Comment_Id, so the row is found
        // through the send log rather than by its text.
        DataTable row = Backend.Query("SELECT Parent_Id, Direction, IsSeen FROM Facebook_Comments WHERE Comment_Id = '" + sent["id"] + "'");
        Assert.Equal("P1", row.Rows[0]["Parent_Id"]);
        Assert.Equal("OUT", row.Rows[0]["Direction"]);
        Assert.Contains("Great news", answer);
    }

    [Fact]
    public async Task Empty_comment_sends_nothing_and_a_Graph_error_is_shown()
    {
        // Counting the log first lets the empty comment be shown to add no send at all.
        int before = (await Sent()).Count;
        string page = await Backend.Http.GetStringAsync(Detail("P1"));
        // An empty comment produces no alert whatsoever.
        Assert.Equal("", Alert(await PostBack(page, "postComment", ("txtCommentBox", ""))));
        Assert.Equal(before, (await Sent()).Count);
        // P3 is the draft, so the Graph error returned for it surfaces in the alert and no comment
        // row is stored.
        string draft = await Backend.Http.GetStringAsync(Detail("P3"));
        Assert.Contains("Object with ID 'P3' does not exist", Alert(await PostBack(draft, "postComment", ("txtCommentBox", "On a draft"))));
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Facebook_Comments WHERE Comment = 'On a draft'").Rows.Count);
    }

    [Fact]
    public async Task Replying_to_a_comment()
    {
        string page = await Backend.Http.GetStringAsync(Detail("P1"));
        // Finds the repeater item (its ctlNN segment) holding this comment, so that the item's own
        // reply button and text box can be addressed as rptcomment$ctlNN$....
        string item = Regex.Match(page, "When do you open\\?</span>\\s*<a id=\"rptcomment_(ctl\\d+)_lnkDeleteCmt").Groups[1].Value;
        string answer = await PostBack(page, "rptcomment$" + item + "$lnkReply", ("rptcomment$" + item + "$txtCommentBox", "See you then"));
        Assert.Equal("sucessfully comment on Facebook", Alert(answer));
        JToken sent = await SentWhere("comment", "text", "See you then");
        // A reply's parent is the comment P1_C2, not the post.
        Assert.Equal("P1_C2", (string)sent["parent"]);
        Assert.Equal("P1_C2", Backend.Query("SELECT Parent_Id FROM Facebook_Comments WHERE Comment_Id = '" + sent["id"] + "'").Rows[0][0]);
    }

    [Fact]
    public async Task Deleting_a_reply_and_a_comment()
    {
        string page = await Backend.Http.GetStringAsync(Detail("P2"));
        string reply = Regex.Match(page, "More spam</span>\\s*<a id=\"(rptcomment_ctl\\d+_rptChildComment_\\d+_ctl\\d+)_lnkchlDeleteCmt").Groups[1].Value;
        // Rewrites a child's client id such as rptcomment_ctl01_rptChildComment_0_ctl02 into the
        // postback target rptcomment$ctl01$rptChildComment$ctl02$lnkchlDeleteCmt, dropping the
        // index segment. In the replacement, $$ is a literal dollar, so $$$1 is a dollar followed
        // by group 1.
        string target = Regex.Replace(reply, "^rptcomment_(ctl\\d+)_rptChildComment_\\d+_(ctl\\d+)$", "rptcomment$$$1$$rptChildComment$$$2$$lnkchlDeleteCmt");
        // Each response becomes the next page, so later lookups use its fresh hidden fields and
        // the renumbered items.
        page = await PostBack(page, target);
        Assert.Equal("comment remove successfully", Alert(page));
        Assert.DoesNotContain("More spam", page);
        string comment = Regex.Match(page, "Spam here</span>\\s*<a id=\"rptcomment_(ctl\\d+)_lnkDeleteCmt").Groups[1].Value;
        page = await PostBack(page, "rptcomment$" + comment + "$lnkDeleteCmt");
        Assert.DoesNotContain("Spam here", page);
        Assert.Equal(2, Backend.Query("SELECT 1 FROM Facebook_Comments WHERE Comment_Id IN ('P2_D1', 'P2_D2') AND Del_Flag = 1").Rows.Count);
        Assert.NotNull(await SentWhere("delete", "id", "P2_D2"));
        string gone = Regex.Match(page, "Gone already</span>\\s*<a id=\"rptcomment_(ctl\\d+)_lnkDeleteCmt").Groups[1].Value;
        // The social API does not know P2_D3, so this delete fails with a Graph error and the row
        // stays unflagged.
        Assert.Contains("Object with ID 'P2_D3' does not exist", Alert(await PostBack(page, "rptcomment$" + gone + "$lnkDeleteCmt")));
        Assert.Equal(0, Backend.Query("SELECT 1 FROM Facebook_Comments WHERE Comment_Id = 'P2_D3' AND Del_Flag = 1").Rows.Count);
    }

    static async Task<HubClient> Agent()
    {
        // Clearing these tables makes counts such as the three agent rows below start from zero.
        // The client then connects as agent session A1, the same AgentSessionid that Reply sends.
        Backend.Exec("DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login; DELETE FROM process_7_Omni");
        return await HubClient.Connect(("AgentsessionId", "A1"), ("Agent", "alice"));
    }

    [Fact]
    public async Task Agent_replies_on_Messenger_comments_and_Twitter()
    {
        using HubClient agent = await Agent();
        // The arguments are the chat type, the text, the target session, and the page or account
        // the reply goes through.
        await agent.Reply("FB_Message", "Hello from the shop", "FAN9", "PAGE1");
        Assert.Equal("FAN9", (string)(await SentWhere("message", "text", "Hello from the shop"))["recipient"]);
        await agent.Reply("FB_Comment", "Thanks, fan", "P1_C1", "PAGE1");
        Assert.Equal("P1_C1", (string)(await SentWhere("comment", "text", "Thanks, fan"))["parent"]);
        await agent.Reply("twitter", "Hi on Twitter", "TWUSER", "TW1");
        Assert.Equal("TWUSER", (string)(await SentWhere("dm", "text", "Hi on Twitter"))["recipient"]);
        // Each of the three replies stores exactly one agent row.
        Assert.Equal(3, Backend.Query("SELECT 1 FROM process_7_Omni WHERE SendBy = 'Agent'").Rows.Count);
    }

    [Fact]
    public async Task Old_page_token_is_renewed_before_sending()
    {
        using HubClient agent = await Agent();
        // OWNER2 manages two pages (tests/social.json), the other one listed first.
        await agent.Reply("FB_Message", "From the old page", "FAN9", "PAGE2");
        // Sending through PAGE2 looks up OWNER2's accounts and saves the token returned for PAGE2,
        // even though another page is listed first.
        Assert.Equal("PAGE2", (string)(await SentWhere("message", "text", "From the old page"))["page"]);
        Assert.NotNull(await SentWhere("accounts", "user", "OWNER2"));
        Assert.Equal("NEWTOKEN2", Backend.Query("SELECT Fb_Page_Access_Token FROM OMNI_Setup WHERE FB_Page_Id = 'PAGE2'").Rows[0][0]);
    }

    [Fact]
    public async Task Agent_typing_on_Messenger_and_Twitter()
    {
        using HubClient agent = await Agent();
        // The arguments are the page or account, the recipient, the agent and the chat type.
        // Messenger then logs a typing_on action, while Twitter logs a dm_typing call naming the
        // account.
        await agent.Hub.Invoke("SendTypingNotiFicationToClient", "PAGE1", "FAN7", "alice", "FB_Message");
        Assert.Equal("typing_on", (string)(await SentWhere("typing", "recipient", "FAN7"))["action"]);
        await agent.Hub.Invoke("SendTypingNotiFicationToClient", "TW1", "TWUSER7", "alice", "twitter");
        Assert.Equal("TW1", (string)(await SentWhere("dm_typing", "recipient", "TWUSER7"))["account"]);
    }

    static Task<HttpResponseMessage> Webhook(string sender, string text)
    {
        // Builds a page event with one text message from sender to PAGE1. The text is spliced in
        // unescaped, so it must contain no quotes or backslashes.
        string body = "{\"object\":\"page\",\"entry\":[{\"id\":\"PAGE1\",\"time\":1765700000000,\"messaging\":[{\"sender\":{\"id\":\"" + sender + "\"},\"recipient\":{\"id\":\"PAGE1\"},\"timestamp\":1765700000000,\"message\":{\"mid\":\"m1\",\"seq\":1,\"text\":\"" + text + "\"}}]}]}";
        return Backend.Http.PostAsync("/facebookwebhook.aspx", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
    }

    [Fact]
    public async Task Messenger_message_reaches_the_agent()
    {
        using HubClient agent = await Agent();
        Assert.True((await Webhook("FAN9", "Is it open?")).IsSuccessStatusCode);
        // The hub passes the message as a JSON string in the first argument. The webhook body
        // carries no name, so ClientName comes from the site.
        await agent.WaitFor("OmniMessage", a => (string)JObject.Parse((string)a[0])["Message"] == "Is it open?" && (string)JObject.Parse((string)a[0])["ClientName"] == "Nina Fan");
        DataTable login = Backend.Query("SELECT Name, ChatType, Emailid FROM Client_chat_Login WHERE Sessionid = 'FAN9'");
        Assert.Equal("Nina Fan", login.Rows[0]["Name"]);
        Assert.Equal("FB", login.Rows[0]["ChatType"]);
        Assert.Equal("Is it open?", Backend.Query("SELECT msg FROM process_7_Omni WHERE session_id = 'FAN9' AND SendBy = 'User'").Rows[0][0]);
    }

    [Fact]
    public async Task Webhook_with_no_agent_replies_busy_and_echoes_the_challenge()
    {
        // With no agent mapped, the webhook answers the sender with the busy text instead of
        // routing the message.
        Backend.Exec("DELETE FROM Chat_Mapping_Master");
        await Webhook("FAN8", "Anyone there?");
        Assert.Equal("All agents are busy we contact you shortly Thanks", (string)(await SentWhere("message", "recipient", "FAN8"))["text"]);
        // A subscribe GET must return hub.challenge unchanged as its body.
        Assert.Equal("c-42", await Backend.Http.GetStringAsync("/facebookwebhook.aspx?hub.mode=subscribe&hub.challenge=c-42&hub.verify_token=t"));
    }
}
