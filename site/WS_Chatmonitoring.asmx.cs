/*
 * Serves live chat-monitoring data as JSON from script-callable web methods. Each method checks
 * the query string for an optional Username, builds SQL text into the shared strQuery field, runs
 * it through FunctionClassObj.GetData, and passes the resulting DataTable to response. That method
 * wraps it in a status, message, error and data envelope. Any exception is caught inside the
 * method and returned as a failed envelope carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Net.Mail;
using Newtonsoft.Json;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[System.Web.Script.Services.ScriptService]
public class WS_ChatMonitoring : System.Web.Services.WebService
{
    //------------------------------------
    //Variable Declaration      
    //------------------------------------
    string strQuery = string.Empty;
    /// <summary>
    /// Both web methods pass strQuery to this object's GetData and serialize the DataTable it
    /// returns.
    /// </summary>
    FunciotnClass FunctionClassObj = new FunciotnClass();

    //------------------------------------
    //Structure Declaration      
    //------------------------------------    
    public struct C_ChatMonitoring
    {
        public string S_AgentName { get; set; }
        public int i_LiveClientCount { get; set; }
        public string S_ChatDuration { get; set; }
        public string S_AgentSession { get; set; }
        public string S_ClientSession { get; set; }
        public int i_LiveAgents { get; set; }
        public int i_TotalFreeAgents { get; set; }
        public int i_ActiveAgents { get; set; }
        public int i_CountRecordPerPage { get; set; }
        public int i_TotalRecords { get; set; }
        public int i_AgentStatus { get; set; }
        public string S_ChatDate { get; set; }
        public string S_TotalClientsbyAgentName { get; set; }
        public string S_Message { get; set; }
        /// <summary>
        /// A List is a reference type, so this struct can hold a list of its own type, for example
        /// per-date rows nested under one agent.
        /// </summary>
        public List<C_ChatMonitoring> o_ListAgentWithDate { get; set; }

        public C_DisplayChat o_DisplayChat;
        public List<C_DisplayChat> o_ListDisplayChat { get; set; }
        public List<S_ClientChatDuration> o_ListChatTimingwithSession;

    }
    public struct S_AgentStatus
    {
        public string S_AgentName { get; set; }
        public int I_ClientsConnected { get; set; }
        public string S_Status { get; set; }

    }
    public struct S_ClientChatDuration
    {
        public string S_SessionId { get; set; }
        public string S_ChatDuration { get; set; }
        public string S_ClientName { get; set; }
        public int i_SrNo { get; set; }
        public string S_AgentSessionId { get; set; }
        public string S_AgentConnectionId { get; set; }
        public string S_ClientConnectionId { get; set; }

    }
    public struct C_DisplayChat
    {
        public int i_SrNo { get; set; }
        public int I_MasterId { get; set; }
        public string S_ChatType { get; set; }
        public string S_Message { get; set; }
        public string S_Sender { get; set; }
        public string S_ChatTime { get; set; }
        public string S_Date { get; set; }

    }
    //Dropdown binding class
    public struct S_BindDropDown
    {
        public string S_Name;
        public string S_Val;
    }
    /// <summary>
    /// FREE is 0, BUSY 1, LIVE 2 and ACTIVE 3, so the declaration order differs from the numeric
    /// order.
    /// </summary>
    protected enum e_AgentStatus
    {
        BUSY = 1,
        FREE = 0,
        LIVE = 2,
        ACTIVE = 3
    }
    [WebMethod]
    public string GetAgentDetail()
    {
        try
        {
            // A null value means the Username parameter is absent, and the else branch then
            // queries mapped sessions for every agent.
            string userName = HttpContext.Current.Request.QueryString["Username"];
            if (userName != null)
            {

                // Doubling each single quote keeps a name that contains an apostrophe inside the
                // SQL literal. SrNo restarts at 1 for each agent. Duration splits the seconds
                // since createdate into h:m:s without zero padding, so 3725 seconds gives 1:2:5.
                strQuery = @" select ROW_NUMBER() over(partition by cmm.agent_name order by cmm.agent_name) SrNo, cmm.Agent_name AgentName, cmm.AgentSessionid, cmm.Sessionid, convert(varchar(5), DateDiff(s, cmm.createdate, GETDATE()) / 3600) + ':' +
convert(varchar(5), DateDiff(s, cmm.createdate, GETDATE()) % 3600 / 60) + ':' + convert(varchar(5), +(DateDiff(s, cmm.createdate, GETDATE()) % 60)) Duration,
ccl.Name, ccl.Connection_id ClientConnectionId, cmm.Agent_Connectionid AgentConnectionId,os.pid
from Chat_Mapping_Master cmm
join Client_chat_Login ccl on cmm.Sessionid = ccl.Sessionid 
join OMNI_Setup os on ccl.cid=os.cid  where cmm.Agent_Name='" + userName.Replace("'", "''") + "'";
            }
            else
            {
                strQuery = @" select ROW_NUMBER() over(partition by cmm.agent_name order by cmm.agent_name) SrNo, cmm.Agent_name AgentName, cmm.AgentSessionid, cmm.Sessionid, convert(varchar(5), DateDiff(s, cmm.createdate, GETDATE()) / 3600) + ':' +
convert(varchar(5), DateDiff(s, cmm.createdate, GETDATE()) % 3600 / 60) + ':' + convert(varchar(5), +(DateDiff(s, cmm.createdate, GETDATE()) % 60)) Duration,
ccl.Name, ccl.Connection_id ClientConnectionId, cmm.Agent_Connectionid AgentConnectionId,os.pid
from Chat_Mapping_Master cmm
join Client_chat_Login ccl on cmm.Sessionid = ccl.Sessionid 
join OMNI_Setup os on ccl.cid=os.cid ";
            }
            // Both branches share this call and differ only in the agent filter.
            DataTable dt = FunctionClassObj.GetData(strQuery);
            // On success the message code is 101, the error is empty and the data is the table
            // rows.
            return response(true, "101", "", dt);
        }
        catch (Exception ex)
        {
            // A failure from building the query, from GetData or from serializing returns status
            // false, code 102 and the exception text.
            return response(false, "102", ex.Message, null);
        }
    }
    [WebMethod]
    public string GetAgentStatusDetail()
    {
        try
        {
            if (HttpContext.Current.Request.QueryString["Username"] != null)
            {
                // Counts, for each agent, the mapping rows whose Sessionid is set. An agent whose
                // rows all have a null Sessionid still appears, with 0.
                strQuery = "select Agent_name, sum(case when Sessionid is null then 0 else 1 end) " +
                           "ClientsActive from Chat_Mapping_Master where agent_name = '" + HttpContext.Current.Request.QueryString["Username"].Replace("'", "''") + "' group by Agent_name";
            }
            else
            {
                strQuery = "select Agent_name, sum(case when Sessionid is null then 0 else 1 end) " +
                           "ClientsActive from Chat_Mapping_Master group by Agent_name";

            }
            DataTable dt = FunctionClassObj.GetData(strQuery);
            return response(true, "101", "", dt);
        }
        catch (Exception ex)
        {
            return response(false, "102", ex.Message, null);
        }
    }
    /// <summary>
    /// Builds the JSON text by hand. Status becomes lowercase true or false in quotes, and message
    /// is inserted exactly as given, so it must not contain double quotes. JsonConvert.ToString
    /// quotes and escapes error, and SerializeObject writes the DataTable as an array of row
    /// objects.
    /// </summary>
    public string response(bool status, string message, string error, DataTable ds)
    {
        if (ds != null)
        {
            return "{\"status\":\"" + status.ToString().ToLower() + "\",\"message\":\"" + message + "\",\"error\":" + JsonConvert.ToString(error) + ",\"data\":" + JsonConvert.SerializeObject(ds) + "}";
        }
        else
        {
            // Without a table, data is written as the quoted text [] instead of a JSON array, so
            // callers see a string in this case.
            return "{\"status\":\"" + status.ToString().ToLower() + "\",\"message\":\"" + message + "\",\"error\":" + JsonConvert.ToString(error) + ",\"data\":\"" + "[]" + "\"}";
        }
    }
}
