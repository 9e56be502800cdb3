/*
 * Relays chat traffic between web chat clients, agents and admins over SignalR, and feeds inbound
 * Facebook and Twitter messages to agents through static entry points that reach clients via the
 * hub context. A client message with no agent session goes through the OMNI_ASSIGN_CHAT procedure.
 * That procedure's first row supplies the agent's connection, session, PID and campaign. The
 * client is then told its agent, the agent receives an OmniMessage JSON payload, every connection
 * gets OmniBroadcast, the text is appended to a per-chat XML transcript and a row is inserted into
 * a per-process table. On connect and reconnect, EnsureGroups refreshes stored connection ids and
 * records each connection in the shared static sessions map, so later lookups reach current
 * connections.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using System.Web;

/// <summary>
/// Browser code addresses this hub by the name "Client", not by the class name.
/// </summary>
[HubName("Client")]
public class ChatHub : Hub
{

    /// <summary>
    /// Helpers are created again with each hub instance, and SignalR creates a hub instance per
    /// call, so they hold no state between calls.
    /// </summary>
    FunciotnClass fnobj = new FunciotnClass();
    fbClass FBOBJ = new fbClass();

    private static string TextFileSeparator = "##SAN##";

    /// <summary>
    /// Shared by every hub instance. Keys are the SessionId or AgentsessionId query-string value of
    /// a connection; values are the connection ids opened under that key. HashSet is not
    /// thread-safe, so each read or write of a set locks on that set.
    /// </summary>
    public static readonly ConcurrentDictionary<string, HashSet<string>> sessions = new ConcurrentDictionary<string, HashSet<string>>();
    internal const string SessionId = "SessionId";

    /// <summary>
    /// Doubles single quotes so the value can sit inside a single-quoted T-SQL literal, e.g. O'Neil
    /// becomes O''Neil. Null stays null, which string concatenation turns into empty text.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    private static string OmniTable(string pid)
    {
        // Builds a bracket-quoted per-process table name and doubles any ']' in pid, e.g. pid "12"
        // gives "[process_12_Omni]". A null pid gives "[process__Omni]".
        return "[process_" + (pid ?? "").Replace("]", "]]") + "_Omni]";
    }

    [HubMethodName("OnetoMany")]
    public void OnetoMany(string name, string message)
    {

        // Pushes the pair to every connected client; nothing is stored or logged.
        Clients.All.broadcastMessage(name, message);
    }

    /// <summary>
    /// Entry point for a web chat client's message. An empty AgentSessionid means no agent is known
    /// yet, so one is obtained from the database. A non-empty one means the client already holds
    /// the agent's ids and the message goes straight to that agent.
    /// </summary>
    [HubMethodName("OnetoOneAgent")]

    public void OnetoOneAgent(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID, string ip)
    {


        DataTable dt = new DataTable();
        OmniMessageClass msgobj = new OmniMessageClass();

        if (String.IsNullOrEmpty(AgentSessionid))
        {
            // The closing text skips agent lookup here and is handled by the archiving step at the
            // end of the method.
            if (Message.ToLower() != "chat closed by client !")
            {
                // Request_from arrives encrypted and is decrypted with the ENCRYPTION_KEY app
                // setting before being passed to the procedure with the 'chat' type and the
                // session id. An empty result means no agent is available.
                dt = fnobj.GetData("exec dbo.OMNI_ASSIGN_CHAT 'chat','" + SqlText(FunciotnClass.Decrypt(Request_from, System.Configuration.ConfigurationManager.AppSettings["ENCRYPTION_KEY"])) + "','" + SqlText(sessionid) + "'");
                // Reads the client's login row for name, e-mail, phone and the notes recorded when
                // the chat started. Row 0 is read below whenever an agent is found, so a login row
                // must exist for the session.
                DataTable Chatdatat = fnobj.GetData(" select top 1 * from Client_chat_Login where sessionid='" + SqlText(sessionid) + "'");

                if (dt.Rows.Count > 0)
                {

                    // The first payload to the agent carries the stored notes, so the agent sees
                    // the client's opening text before the current message.
                    msgobj.Message = Chatdatat.Rows[0]["notes"].ToString();
                    msgobj.from = Chat_Type;
                    msgobj.ClientId = sessionid;
                    msgobj.OMNI_ID = Connectionid;
                    msgobj.ClientName = Chatdatat.Rows[0]["name"].ToString();
                    msgobj.ClientMailId = Chatdatat.Rows[0]["emailid"].ToString();
                    msgobj.ClientPhoneNo = Chatdatat.Rows[0]["phone"].ToString();
                    msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                    msgobj.AgentSessionid = dt.Rows[0]["AgentSessionid"].ToString();
                    msgobj.PID = dt.Rows[0]["PID"].ToString();
                    msgobj.CID = dt.Rows[0]["CID"].ToString();
                    msgobj.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
                    msgobj.ProfileImage = "";


                    // Tells the client which agent it has. The agent session id, agent connection
                    // id and PID sent here are what the client passes back on later calls, which
                    // take the agent branch below.
                    Clients.Client(Connectionid).broadcastMessage("agentid", Connectionid, sessionid, dt.Rows[0]["AgentSessionid"].ToString(),
                        "", "", dt.Rows[0]["Agent_Connectionid"].ToString(), dt.Rows[0]["PID"].ToString(), "");
                    Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(msgobj));
                    // The same payload is reused; only Message changes for the second send.
                    msgobj.Message = Message;
                    // "ClientRequest" is an opening placeholder. It is not forwarded to the agent,
                    // written to the transcript or stored; only the notes are.
                    if (Message.Trim() != "ClientRequest")
                    {
                        Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(msgobj));
                    }
                    Clients.All.OmniBroadcast(dt.Rows[0]["Agent_Connectionid"].ToString(), Message, Chat_Type, sessionid, Connectionid, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dt.Rows[0]["AgentSessionid"].ToString(), dt.Rows[0]["PID"].ToString(), "Client");
                    // Transcript times use a 12-hour "yyyy-MM-dd hh:mm:ss tt" format, while
                    // payloads and broadcasts use 24-hour "MM/dd/yyyy HH:mm:ss".
                    GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Chatdatat.Rows[0]["notes"].ToString(), "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), Chat_Type);

                    if (Message.Trim() != "ClientRequest")
                    {
                        GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), Chat_Type);
                    }
                    if (Message.Trim() != "ClientRequest")
                    {
                        // Apostrophes in the message are removed rather than doubled, so "don't"
                        // is stored as "dont". The N prefix keeps Unicode text. The table name is
                        // built straight from the procedure's PID.
                        fnobj.ExecuteCommand(" insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlText(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Client','" + SqlText(sessionid) + "','" + SqlText(ip) + "')");
                    }
                }
                else
                {
                    // No agent came back: the client gets the busy text with all id arguments
                    // empty.
                    Clients.Client(Connectionid).broadcastMessage("all agent busy or off line", Connectionid, sessionid, "", "", "", "", "", "");

                    if (Chatdatat.Rows.Count > 0)
                    {
                        // Appends the current message to Notes only in the in-memory row so the
                        // mail template can include it; nothing here writes the row back to the
                        // database.
                        Chatdatat.Rows[0]["Notes"] = Chatdatat.Rows[0]["Notes"].ToString() + " " + Message;
                        Chatdatat.AcceptChanges();
                        // Loads the active default e-mail account and the agent-not-available
                        // template configured for the chat's campaign (CID).
                        DataTable mailSetup = fnobj.GetData("SELECT Email_Accounts.*,OMNI_Setup.Email_Id [To_Email],Email_Subject,Email_Content FROM Email_Accounts JOIN Campaign_Master ON Email_Accounts.Process_Id = Campaign_Master.Process_Id JOIN OMNI_Setup ON OMNI_Setup.CID = Campaign_Master.Campaign_Id JOIN Email_Template ON Email_Template.Email_Template_Id = OMNI_Setup.Agent_Not_Available WHERE CAMPAIGN_Id = " + Chatdatat.Rows[0]["CID"].ToString() + " AND Status = 1 AND isDefault = 1");
                        if (mailSetup.Rows.Count > 0)
                        {
                            string subject = mailSetup.Rows[0]["Email_Subject"].ToString();
                            string body = mailSetup.Rows[0]["Email_Content"].ToString();
                            // Each ##Column## placeholder is replaced by that column's value from
                            // the login row, e.g. "##name##" with name "Ann" becomes "Ann".
                            // Replace is case-sensitive, so placeholder spelling must match the
                            // column name exactly.
                            foreach (DataColumn column in Chatdatat.Columns)
                            {
                                subject = subject.Replace("##" + column.ColumnName + "##", Chatdatat.Rows[0][column.ColumnName].ToString());
                                body = body.Replace("##" + column.ColumnName + "##", Chatdatat.Rows[0][column.ColumnName].ToString());
                            }
                            // The page object is used only for Server.HtmlDecode of the template
                            // body. The e-mail log on the next line gets the body before decoding.
                            MyDataPage page = new MyDataPage();
                            // SMTP_isSSL is parsed with Convert.ToBoolean, which accepts "True" or
                            // "False" in any case and throws FormatException for other text.
                            string mailStatus = fnobj.SendMail(mailSetup.Rows[0]["To_Email"].ToString(), "", "", mailSetup.Rows[0]["Email_Id"].ToString(), subject, page.Server.HtmlDecode(body), mailSetup.Rows[0]["SMTP_Server"].ToString(), mailSetup.Rows[0]["User_Name"].ToString(), mailSetup.Rows[0]["Password"].ToString(), mailSetup.Rows[0]["SMTP_Port"].ToString(), Convert.ToBoolean(mailSetup.Rows[0]["SMTP_isSSL"].ToString()));
                            fnobj.generateEMailLog(mailSetup.Rows[0]["EMail_Id"].ToString(), mailSetup.Rows[0]["To_Email"].ToString(), subject, body, mailStatus, "Auto Reply Chat", mailSetup.Rows[0]["Account_Id"].ToString());
                        }
                    }
                }
            }
        }
        else if (!String.IsNullOrEmpty(AgentSessionid)) //From Agent
        {
            // Agent already known: no database lookup, and the client fields hold fixed
            // placeholder values.
            msgobj.Message = Message;
            msgobj.from = Chat_Type;
            msgobj.ClientId = sessionid;
            msgobj.OMNI_ID = Connectionid;
            msgobj.ClientName = "Chat User";
            msgobj.ClientMailId = "";
            msgobj.ClientPhoneNo = "";
            msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            msgobj.AgentSessionid = AgentSessionid;
            msgobj.PID = PID;
            msgobj.CID = "";
            msgobj.CampaignName = "";
            msgobj.ProfileImage = "";

            // AgentConnectionid comes from the caller, as sent to it earlier in the "agentid"
            // message.
            Clients.Client(AgentConnectionid).OmniMessage(JsonConvert.SerializeObject(msgobj));
            Clients.All.OmniBroadcast(AgentConnectionid, Message, Chat_Type, sessionid, Connectionid, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), AgentSessionid, PID, "Client");
            GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Client", sessionid, AgentSessionid, Chat_Type);
            // Unlike the insert above, this one bracket-quotes the table name through OmniTable.
            fnobj.ExecuteCommand(" insert into " + OmniTable(PID) + " (ChatType, msg, SendBy,session_id,ip) values ('" + SqlText(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Client','" + SqlText(sessionid) + "','" + SqlText(ip) + "')");

        }

        // Runs after either branch, but only for a chat that has no agent session. The check trims
        // and lowercases, so case and surrounding spaces do not matter.
        if (Message.ToLower().Trim() == "chat closed by client !" && string.IsNullOrEmpty(AgentSessionid))
        {
            // One batch copies the session's login rows into Client_chat_Login_log and then
            // deletes them, so the session's live login row is removed.
            fnobj.ExecuteCommand(" insert into Client_chat_Login_log ([id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType]) select [id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType] from Client_chat_Login where Sessionid='" + SqlText(sessionid) + "'  delete from Client_chat_Login where Sessionid='" + SqlText(sessionid) + "' ");
        }
    }
    [HubMethodName("OnetoOneAgentKeyPress")]
    public void OnetoOneAgentKeyPress(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID)
    {
        // Forwards the client's in-progress text to the agent as a typing preview; nothing is
        // stored or logged.
        Clients.Client(AgentConnectionid).OmniMessageKeyPress(Message, Chat_Type, sessionid, Connectionid, "Chat User", "", "", System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), AgentSessionid, PID);
    }

    [HubMethodName("ChatDisposeByAgent")]
    public void ChatDisposeByAgent(string Connectionid, string sessionid, string AgentSessionid, string AgentConnectionid)
    {
        // Sent to the client connection only, echoing all four ids so the client can identify the
        // chat being closed.
        Clients.Client(Connectionid).DisposeByAgent(Connectionid, sessionid, AgentSessionid, AgentConnectionid);
    }

    /// <summary>
    /// Entry point for an agent's reply, sent as JSON. ChatType picks the delivery channel.
    /// Whatever the channel, including unmatched types, the reply is then written to the
    /// transcript, broadcast and stored.
    /// </summary>
    [HubMethodName("OnetoOneClient")]
    public void OnetoOneClient(string jsonObj)
    {
        DataTable dt = new DataTable();
        OneToOneClientCLass agentmsgobj = Newtonsoft.Json.JsonConvert.DeserializeObject<OneToOneClientCLass>(jsonObj);
        // Web chat types go to the client connection by SignalR. Type comparisons are exact and
        // case-sensitive.
        if (agentmsgobj.ChatType == "CHAT" || agentmsgobj.ChatType == "CHAT ATTACHMENT")
        {
            Clients.Client(agentmsgobj.Connectionid).broadcastMessage
                (agentmsgobj.Message, agentmsgobj.Connectionid, agentmsgobj.sessionid, agentmsgobj.AgentSessionid, agentmsgobj.ChatType, "", agentmsgobj.AgentConnectionid, "", "");

        }
        else if (agentmsgobj.ChatType == "FB" || agentmsgobj.ChatType == "FB_Comment" || agentmsgobj.ChatType == "FB_Message")
        {
            // FB_Comment replies as a comment; "FB" and "FB_Message" send a message. For social
            // chats, sessionid holds the recipient and Connectionid the page.
            if (agentmsgobj.ChatType == "FB_Comment")
            {
                FBOBJ.FaceBookSendComment(agentmsgobj.Message, agentmsgobj.sessionid, agentmsgobj.Connectionid);
            }
            else
            {
                FBOBJ.FaceBookSendMsg(agentmsgobj.Message, agentmsgobj.sessionid, agentmsgobj.Connectionid);
            }
        }
        else if (agentmsgobj.ChatType == "twitter")
        {
            // The twitter object is built from Connectionid, which holds the page id, matching
            // SendMsgToAgentTwitter, where Page_ID is passed.
            twitter twObj = new twitter(agentmsgobj.Connectionid);
            twObj.ReplyAsADirectMessage(agentmsgobj.Message, agentmsgobj.sessionid);
        }
        GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), agentmsgobj.Message, "Agent", agentmsgobj.sessionid, agentmsgobj.AgentSessionid, agentmsgobj.ChatType);
        Clients.All.OmniBroadcast(agentmsgobj.AgentConnectionid, agentmsgobj.Message, agentmsgobj.ChatType, agentmsgobj.sessionid, agentmsgobj.Connectionid, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), agentmsgobj.AgentSessionid, agentmsgobj.PID, "Agent");
        // Stored with SendBy 'Agent' and the ip reported in the JSON.
        fnobj.ExecuteCommand(" insert into " + OmniTable(agentmsgobj.PID) + " (ChatType, msg, SendBy,session_id,ip) values ('" + SqlText(agentmsgobj.ChatType) + "',N'" + agentmsgobj.Message.Replace("'", "") + "','Agent','" + SqlText(agentmsgobj.sessionid) + "','" + SqlText(agentmsgobj.ip) + "')");

    }
    /// <summary>
    /// Admin message: it goes only to the agent's connection, not to the client and not to
    /// OmniBroadcast. The stored row also records the caller's Agent_Name.
    /// </summary>
    [HubMethodName("OnetoOneAdmin")]
    public void OnetoOneAdmin(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID, string ip)
    {
        OmniMessageClass msgobj = new OmniMessageClass();
        msgobj.Message = Message;
        msgobj.from = Chat_Type;
        msgobj.ClientId = sessionid;
        msgobj.OMNI_ID = Connectionid;
        msgobj.ClientName = "Chat User";
        msgobj.ClientMailId = "";
        msgobj.ClientPhoneNo = "";
        msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
        msgobj.AgentSessionid = AgentSessionid;
        msgobj.PID = PID;
        msgobj.CID = "";
        msgobj.CampaignName = "";
        msgobj.ProfileImage = "";

        Clients.Client(AgentConnectionid).OmniMessage(JsonConvert.SerializeObject(msgobj));
        GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Admin", sessionid, AgentSessionid, Chat_Type);
        fnobj.ExecuteCommand(" insert into " + OmniTable(PID) + " (ChatType, msg, SendBy,session_id,ip,Agent_Name) values ('" + SqlText(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Admin','" + SqlText(sessionid) + "','" + SqlText(ip) + "','" + SqlText(GetAgentName()) + "')");

    }
    [HubMethodName("SendTypingNotiFicationToClient")]
    public void SendTypingNotiFicationToClient(string clientid, string Connectionid, string AgentName, string chatType)
    {
        // Twitter and FB_Message typing indicators go out through those services. Any other type
        // is signalled to the web client connection clientid. For twitter, clientid is passed
        // where the other twitter calls pass the page id.
        if (chatType == "twitter")
        {
            twitter twObj = new twitter(clientid);
            twObj.DirectMessageTypingIndiator(Connectionid);
        }
        else if (chatType == "FB_Message")
        {
            FBOBJ.FaceBookSendTyping(Connectionid, clientid);
        }
        else
        {
            Clients.Client(clientid).GetKeyPressEventFromAgent(Connectionid, AgentName);
        }

    }
    /// <summary>
    /// Reads Agent_Name from the query string of the calling connection. Returns "" when it is
    /// absent, so the stored Agent_Name is never null.
    /// </summary>
    public string GetAgentName()
    {
        if (Context.QueryString["Agent_Name"] != null)
        {
            return Context.QueryString["Agent_Name"];
        }
        else
        { return ""; }
    }


    /// <summary>
    /// Scans every session set under its lock and returns the set that contains the connection id,
    /// or an empty sequence when none does. The scan is linear in the number of sessions.
    /// </summary>
    public static IEnumerable<string> GetAllConnectionIds(string connectionId)
    {
        foreach (var item in sessions)
        {
            lock (item.Value)
            {
                if (item.Value.Contains(connectionId))
                {
                    return item.Value;
                }
            }
        }
        return Enumerable.Empty<string>();
    }
    /// <summary>
    /// Reconnects take the same path as connects, so the stored connection ids follow the new
    /// connection.
    /// </summary>
    public override Task OnReconnected()
    {
        EnsureGroups();
        return base.OnReconnected();
    }

    public override Task OnConnected()
    {

        EnsureGroups();
        return base.OnConnected();
    }

    /// <summary>
    /// A connection opened with SessionId is a web client: its login row gets the new connection
    /// id, and the mapped agent is told the old and new ids. A connection opened with
    /// AgentsessionId is an agent: its mapping row is inserted or updated, and each client in its
    /// chats is told. Either kind is then added to sessions. Every exception is swallowed, so a
    /// failed step leaves the connection open but possibly unrecorded.
    /// </summary>
    private void EnsureGroups()
    {
        HashSet<string> item = null;

        // This local shadows the SessionId constant within this method.
        string SessionId = Context.QueryString["SessionId"];
        string Emailid = Context.QueryString["Emailid"];

        var connectionId = Context.ConnectionId;
        var context = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();

        try
        {

            if (Context.QueryString["SessionId"] != null)
            {
                // Runs before the update on the next line, so Connection_id is still the previous
                // connection and can be sent as the old id.
                DataTable dtSessions = fnobj.GetData("SELECT  Agent_Connectionid,Connection_id,Client_chat_Login.Sessionid FROM Client_chat_Login JOIN Chat_Mapping_Master ON Client_chat_Login.Sessionid =Chat_Mapping_Master.Sessionid WHERE EmailId='" + SqlText(Emailid) + "'");
                fnobj.ExecuteCommand("update Client_chat_Login set Connection_id='" + SqlText(Context.ConnectionId) + "',Sessionid='" + SqlText(SessionId) + "' where ChatType='CHAT' AND emailid='" + SqlText(Emailid) + "'");

                if (dtSessions.Rows.Count > 0)
                {
                    // Only the first mapped row is notified, even when several chats share the
                    // e-mail.
                    context.Clients.Client(dtSessions.Rows[0]["Agent_Connectionid"].ToString()).ConnectionUpdate(dtSessions.Rows[0]["Connection_id"].ToString(), Context.ConnectionId, dtSessions.Rows[0]["Sessionid"].ToString());

                }
            }
            else if (Context.QueryString["AgentsessionId"] != null)
            {

                // Finds the connections of clients in chats mapped to this agent session, skipping
                // clients with no stored connection.
                DataTable dtSessions = fnobj.GetData("SELECT  Agent_Connectionid,Connection_id FROM Client_chat_Login JOIN Chat_Mapping_Master ON Client_chat_Login.Sessionid =Chat_Mapping_Master.Sessionid WHERE AgentSessionid='" + SqlText(Context.QueryString["AgentsessionId"]) + "' and Connection_id IS NOT NUll ");
                // One batch inserts the agent's mapping row on first connect and otherwise updates
                // its connection id, so each AgentSessionid keeps a single row.
                fnobj.ExecuteCommand("if not exists(select 1 from Chat_Mapping_Master where AgentSessionid='" + SqlText(Context.QueryString["AgentsessionId"]) + "') begin insert into Chat_Mapping_Master (AgentSessionid,CreateDate,Agent_Connectionid,Agent_name) values ('" + SqlText(Context.QueryString["AgentsessionId"]) + "',GETDATE(),'" + SqlText(Context.ConnectionId) + "','" + SqlText(Context.QueryString["Agent"]) + "') end else begin update Chat_Mapping_Master set Agent_Connectionid='" + SqlText(Context.ConnectionId) + "' where AgentSessionid='" + SqlText(Context.QueryString["AgentsessionId"]) + "' end");

                for (int i = 0; dtSessions.Rows.Count > i; i++)
                {
                    // Agent_Connectionid was read before the upsert, so each client gets the
                    // agent's old connection id followed by the new one.
                    context.Clients.Client(dtSessions.Rows[i]["Connection_id"].ToString()).ConnectionUpdate(dtSessions.Rows[i]["Agent_Connectionid"].ToString(), Context.ConnectionId);
                }

            }


            // A connection with neither query key is not recorded in sessions.
            if (Context.QueryString["SessionId"] != null)
            {
                // GetOrAdd may run the factory more than once under contention, but only one set
                // is stored and returned for the key.
                item = sessions.GetOrAdd(SessionId, key => new HashSet<string>());
            }
            else if (Context.QueryString["AgentsessionId"] != null)
            {

                item = sessions.GetOrAdd(Context.QueryString["AgentsessionId"], key => new HashSet<string>());

            }
            if (item != null)
            {
                // Adding a connection id that is already present leaves the set unchanged.
                lock (item)
                {
                    item.Add(connectionId);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Static entry for an inbound Facebook message, reaching clients through the hub context
    /// because it runs outside a hub call. If the procedure returns an agent, the message is routed
    /// like a web chat message. Otherwise only an FB_Message gets an automatic busy reply.
    /// </summary>
    public static void SendMsgToAgent(string msg, string from, string sender, string Page_ID, string CID)
    {
        DataTable dt = new DataTable();
        FunciotnClass fnobj = new FunciotnClass();
        Microsoft.AspNet.SignalR.IHubContext context = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        fbClass fb = new fbClass();
        OmniMessageClass msgobj = new OmniMessageClass();

        string Name = "";
        string EmailId = "";
        string phoneno = "";

        // CID is appended without quotes, so it must be numeric text.
        dt = fnobj.GetData("exec dbo.OMNI_ASSIGN_CHAT 'fb','" + SqlText(Page_ID) + "','" + SqlText(sender) + "'," + CID);

        if (dt.Rows.Count > 0)
        {
            // FirstFBMsgFlag "0" starts a new conversation: the sender's profile is fetched and a
            // login row is created. Otherwise Name, EmailId and phone keep their defaults.
            if (dt.Rows[0]["FirstFBMsgFlag"].ToString() == "0")
            {
                // The "API ERROR Comment:" prefix is stripped before parsing, and first_name and
                // last_name are read dynamically.
                dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(fb.GetFaceBookUserProfile(Page_ID, sender).Replace("API ERROR Comment:", ""), typeof(object));
                if (json.first_name != null)
                {
                    Name = json.first_name;

                }
                if (json.last_name != null)
                {
                    Name += " " + json.last_name;
                }
                // Looks up the sender by channel id in the process's own master and channel
                // tables, named from the procedure's PID.
                DataTable user = fnobj.GetData("SELECT Phone_No,SAN_EMAIL_ID,POC.UserName,POC.Email_Id FROM PROCESS_" + dt.Rows[0]["PID"].ToString() + "_Master PM JOIN Process_" + dt.Rows[0]["PID"].ToString() + "_OmniChannel POC ON PM.Master_Id=POC.Master_Id WHERE POC.Channel_Id = '" + SqlText(sender) + "'");
                if (user.Rows.Count > 0)
                {
                    EmailId = user.Rows[0]["Email_Id"].ToString();
                    // With no stored e-mail, a placeholder address is made from the sender id and
                    // the Facebook domain.
                    if (EmailId == "")
                    {
                        EmailId = sender + "@facebook.com";

                    }
                    phoneno = user.Rows[0]["Phone_No"].ToString();
                    // A name from the profile takes priority; the stored UserName is used only
                    // when the profile gave none.
                    if (Name == "")
                    {
                        Name = user.Rows[0]["UserName"].ToString();
                    }
                }
                else
                {
                    EmailId = sender + "@facebook.com";
                }
                if (Name == "")
                {
                    Name = "Facebook User";
                }
                // The sender id is stored as Sessionid and the first message as Notes, so later
                // lookups by session find this row.
                fnobj.ExecuteCommand("INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType,Sessionid) values ('" + EmailId.Replace("'", "") + "',N'" + Name.Replace("'", "") + "',GETDATE(),'" + phoneno.Replace("'", "") + "','facebook.com','" + msg.Replace("'", "") + "','" + SqlText(CID) + "','FB','" + sender.Replace("'", "") + "')");
            }

            // Reached for ongoing conversations too, where no profile was fetched, so the agent
            // sees "Facebook User".
            if (Name == "")
            {
                Name = "Facebook User";
            }
            msgobj.Message = msg;
            msgobj.from = from;
            msgobj.ClientId = sender;
            msgobj.OMNI_ID = Page_ID;
            msgobj.ClientName = Name;
            msgobj.ClientMailId = EmailId;
            msgobj.ClientPhoneNo = phoneno;
            msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            msgobj.AgentSessionid = "";
            msgobj.PID = dt.Rows[0]["PID"].ToString();
            msgobj.CID = CID;
            msgobj.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
            msgobj.ProfileImage = "";

            context.Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(msgobj));
            GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), msg, "Client", sender, dt.Rows[0]["AgentSessionid"].ToString(), "fb");
            context.Clients.All.OmniBroadcast(dt.Rows[0]["Agent_Connectionid"].ToString(), msg, "FB", sender, Page_ID, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dt.Rows[0]["AgentSessionid"].ToString(), dt.Rows[0]["PID"].ToString());
            // Social messages are stored with SendBy 'User' and no ip, unlike web chat rows, which
            // use 'Client'.
            fnobj.ExecuteCommand("insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id) values ('FB',N'" + msg.Replace("'", "") + "','User','" + SqlText(sender) + "')");
        }
        else if (from == "FB_Message")
        {

            // Comments get no automatic reply; only direct messages do.
            fb.FaceBookSendMsg("All agents are busy we contact you shortly Thanks", sender, Page_ID);
        }
    }
    /// <summary>
    /// Twitter counterpart of SendMsgToAgent. The caller supplies the name and profile image URL,
    /// so no profile fetch is made and the name is used as given.
    /// </summary>
    public static void SendMsgToAgentTwitter(string msg, string from, string sender, string Page_ID, string CID, string profileUrl, string Name)
    {
        DataTable dt = new DataTable();
        FunciotnClass fnobj = new FunciotnClass();
        Microsoft.AspNet.SignalR.IHubContext context = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        OmniMessageClass msgobj = new OmniMessageClass();
        string EmailId = "";
        string phoneno = "";
        dt = fnobj.GetData("exec dbo.OMNI_ASSIGN_CHAT 'twitter','" + SqlText(Page_ID) + "','" + SqlText(sender) + "'," + CID);

        if (dt.Rows.Count > 0)
        {
            // Uses the same FirstFBMsgFlag column as Facebook to mark a new conversation.
            if (dt.Rows[0]["FirstFBMsgFlag"].ToString() == "0")
            {
                DataTable user = fnobj.GetData("SELECT Phone_No,SAN_EMAIL_ID,POC.UserName,POC.Email_Id FROM PROCESS_" + dt.Rows[0]["PID"].ToString() + "_Master PM JOIN Process_" + dt.Rows[0]["PID"].ToString() + "_OmniChannel POC ON PM.Master_Id=POC.Master_Id WHERE POC.Channel_Id = '" + SqlText(sender) + "'");
                if (user.Rows.Count > 0)
                {
                    EmailId = user.Rows[0]["Email_Id"].ToString();
                    if (EmailId == "")
                    {
                        EmailId = sender + "@twitter.com";

                    }
                    phoneno = user.Rows[0]["Phone_No"].ToString();
                }
                else
                {
                    EmailId = sender + "@twitter.com";
                }

                fnobj.ExecuteCommand("INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType,Sessionid) values ('" + EmailId.Replace("'", "") + "',N'" + Name.Replace("'", "") + "',GETDATE(),'" + phoneno.Replace("'", "") + "','twitter.com','" + msg.Replace("'", "") + "','" + SqlText(CID) + "','twitter','" + sender.Replace("'", "") + "')");
            }
            msgobj.Message = msg;
            msgobj.from = from;
            msgobj.ClientId = sender;
            msgobj.OMNI_ID = Page_ID;
            msgobj.ClientName = Name;
            msgobj.ClientMailId = EmailId;
            msgobj.ClientPhoneNo = phoneno;
            msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            msgobj.AgentSessionid = "";
            msgobj.PID = dt.Rows[0]["PID"].ToString();
            msgobj.CID = CID;
            msgobj.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
            msgobj.ProfileImage = profileUrl;

            context.Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(msgobj));
            GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), msg, "Client", sender, dt.Rows[0]["AgentSessionid"].ToString(), "twitter");
            context.Clients.All.OmniBroadcast(dt.Rows[0]["Agent_Connectionid"].ToString(), msg, "twitter", sender, Page_ID, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dt.Rows[0]["AgentSessionid"].ToString(), dt.Rows[0]["PID"].ToString());
            fnobj.ExecuteCommand(" insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id) values ('twitter',N'" + msg.Replace("'", "") + "','User','" + SqlText(sender) + "')");
        }
        else if (from == "twitter")
        {
            twitter twObj = new twitter(Page_ID);
            // Uses the direct-message auto-response configured for this Twitter account. When it
            // reads "", the fixed busy text is sent instead.
            string defaultAUtoResponseMsg = fnobj.ExecuteScalarString("select Twitter_AutoResponse_onDirectMessage from OMNI_Setup WHERE Twitter_Id='" + SqlText(Page_ID) + "'");
            if (defaultAUtoResponseMsg != "")
            {
                twObj.ReplyAsADirectMessage(defaultAUtoResponseMsg, sender);

            }
            else
            {
                twObj.ReplyAsADirectMessage("All agents are busy we contact you shortly Thanks", sender);

            }
        }
    }

    /// <summary>
    /// Static entry that tries to place a waiting web chat with an agent. Request_from is passed as
    /// given, without the decryption OnetoOneAgent applies. On success the client and the agent are
    /// notified, and the opening notes are written to the transcript and the process table, with no
    /// OmniBroadcast.
    /// </summary>
    public static void AutoAssignChat(string sessionid, string Request_from, string ChatType)
    {
        FunciotnClass fnobj = new FunciotnClass();
        DataTable dt = new DataTable();
        OmniMessageClass msgobj = new OmniMessageClass();
        Microsoft.AspNet.SignalR.IHubContext context = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();

        // An empty or null session id does nothing.
        if (!String.IsNullOrEmpty(sessionid))
        {
            dt = fnobj.GetData("exec dbo.OMNI_ASSIGN_CHAT 'chat','" + SqlText(Request_from) + "','" + SqlText(sessionid) + "'");

            if (dt.Rows.Count > 0)
            {
                // Row 0 is read without a count check, so a login row must exist whenever the
                // procedure returns an agent.
                DataTable Chatdata = fnobj.GetData(" select top 1 * from Client_chat_Login where sessionid='" + SqlText(sessionid) + "'");
                msgobj.Message = Chatdata.Rows[0]["Notes"].ToString();
                msgobj.from = Chatdata.Rows[0]["ChatType"].ToString();
                msgobj.ClientId = sessionid;
                // The client connection comes from the stored login row, which EnsureGroups keeps
                // current on reconnect.
                msgobj.OMNI_ID = Chatdata.Rows[0]["Connection_id"].ToString();
                msgobj.ClientName = Chatdata.Rows[0]["name"].ToString();
                msgobj.ClientMailId = Chatdata.Rows[0]["emailid"].ToString();
                msgobj.ClientPhoneNo = Chatdata.Rows[0]["phone"].ToString();
                msgobj.ChatTime = System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                msgobj.AgentSessionid = dt.Rows[0]["AgentSessionid"].ToString();
                msgobj.PID = dt.Rows[0]["PID"].ToString();
                msgobj.CID = dt.Rows[0]["CID"].ToString();
                msgobj.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
                msgobj.ProfileImage = "";

                context.Clients.Client(msgobj.OMNI_ID).broadcastMessage("agentid", msgobj.OMNI_ID, sessionid, msgobj.AgentSessionid,
                    "", "", dt.Rows[0]["Agent_Connectionid"].ToString(), msgobj.PID, "");
                context.Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(msgobj));
                GetXmlFile(System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), msgobj.Message, "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), msgobj.from);

                // No caller address is available here, so ip is stored empty.
                fnobj.ExecuteCommand(" insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlText(msgobj.from) + "',N'" + msgobj.Message.Replace("'", "") + "','Client','" + SqlText(sessionid) + "','')");
            }

        }
    }

    /// <summary>
    /// Appends one entry to the transcript file for a client and agent session pair under ~/chat.
    /// For example, session "abc" with agent "x1" uses "abc_x1.xml"; an empty agent session gives
    /// "abc_.xml", a separate file. The first entry creates the file. Each later entry re-reads the
    /// whole file and rewrites it.
    /// </summary>
    public static void GetXmlFile(string date, string message, string sendby, string sessionid, string agentsessionid, string Chat_Type)
    {
        string sFileName = System.Web.Hosting.HostingEnvironment.MapPath("~/chat/" + sessionid + "_" + agentsessionid + ".xml");
        if (File.Exists(sFileName))
        {
            DataSet ds = new DataSet();
            // ReadXml infers the schema from the file: the Chats root becomes the DataSet and the
            // chat elements become Tables[0], with one column per child element.
            ds.ReadXml(sFileName);

            //Create new DataRows
            DataRow drow = ds.Tables[0].NewRow();
            drow["date"] = date;
            drow["message"] = message;
            drow["sendby"] = sendby;
            drow["client"] = sessionid;
            drow["agent"] = agentsessionid;
            drow["Chat_Type"] = Chat_Type;
            //Add DataRow to DataTable
            ds.Tables[0].Rows.Add(drow);
            //Save new DataRow in XML file
            ds.WriteXml(sFileName);
        }
        else
        {
            // Create a writer and open the file:
            using (XmlWriter writer = XmlWriter.Create(sFileName))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Chats");
                writer.WriteStartElement("chat");
                writer.WriteElementString("date", date);
                writer.WriteElementString("message", message);
                writer.WriteElementString("sendby", sendby);
                writer.WriteElementString("client", sessionid);
                writer.WriteElementString("agent", agentsessionid);
                writer.WriteElementString("Chat_Type", Chat_Type);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }
    }

    /// <summary>
    /// Shape of the JSON an agent sends to OnetoOneClient. Json.NET matches JSON keys to these
    /// property names.
    /// </summary>
    public class OneToOneClientCLass
    {
        public string ChatType { get; set; }
        public string Message { get; set; }
        public string Connectionid { get; set; }
        public string sessionid { get; set; }
        public string AgentSessionid { get; set; }
        public string AgentConnectionid { get; set; }
        public string PID { get; set; }
        public string ip { get; set; }
    }
    /// <summary>
    /// Payload serialized to JSON for an agent's OmniMessage handler; property names become JSON
    /// keys as written. OMNI_ID holds the client connection for web chat or the page id for social
    /// chats. ClientId holds the session id or the social sender id. ChatTime uses "MM/dd/yyyy
    /// HH:mm:ss".
    /// </summary>
    public class OmniMessageClass
    {
        public string Message { get; set; }
        public string from { get; set; }
        public string ClientId { get; set; }
        public string OMNI_ID { get; set; }
        public string ClientName { get; set; }
        public string ClientMailId { get; set; }
        public string ClientPhoneNo { get; set; }
        public string ChatTime { get; set; }
        public string AgentSessionid { get; set; }
        public string PID { get; set; }
        public string CID { get; set; }
        public string CampaignName { get; set; }
        public string ProfileImage { get; set; }

    }
}
