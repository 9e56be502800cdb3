/*
 * Wraps the Facebook Graph API for pages whose settings sit in OMNI_SETUP. It sends Messenger text
 * and typing indicators, posts and deletes comments, reads a user's first and last name, copies
 * lead form answers into FaceBook_LEAD and renews stored page tokens. Before most calls, the
 * page's row is read; when its Last_Update is more than 55 days old, RegenerateFacebookPageToken
 * stores a new token and the row is read again before its token is used. Each API call puts the
 * reply or error text in ret, then inserts ret and its request body or URL into
 * FacebookWebHook_Log in a finally block. The nested classes are JSON shapes; GetLeadFromFB
 * deserializes into RootObjectFBLead and FieldData.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
public class fbClass
{
    /// <summary>
    /// Helper for database reads and commands, shared by all instance methods; the static
    /// GetLeadFromFB cannot reach it and makes its own.
    /// </summary>
    FunciotnClass FunctionClassObj = new FunciotnClass();
    /// <summary>
    /// Read once, when the type is first used; a change to the setting takes effect only after the
    /// process restarts. Paths are appended directly, so a configured value needs a trailing slash.
    /// </summary>
    static string GraphUrl = System.Configuration.ConfigurationManager.AppSettings["FacebookGraphUrl"] ?? "https://graph.facebook.com/";
    public fbClass()
    {

    }

    /// <summary>
    /// Returns the Graph reply body on success, "API ERROR Message:" plus the error body when the
    /// server answered with an error, or " Error Message:" plus the exception text otherwise; it
    /// never throws for these cases.
    /// </summary>
    public string FaceBookSendMsg(string msg, string recipientId, string Page_ID)
    {
        string ret = "", json_data = "";
        try
        {
            // Single quotes are doubled so the id stays inside the SQL literal; a null Page_ID
            // becomes an empty string. ISNULL turns a missing Last_Update into 0 days, so such a
            // row is never refreshed.
            var dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + (Page_ID ?? "").Replace("'", "''") + "'");
            // When no row matches the page id, the recipient id is tried as the page id instead;
            // if that also finds nothing, Rows[0] below throws and the general catch returns the
            // error text.
            if (dt.Rows.Count <= 0)
            {
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + (recipientId ?? "").Replace("'", "''") + "'");
            }
            // Example: a token updated 56 days ago gives 56 > 55 and is renewed; at 55 days it is
            // used as is.
            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                // The row is read again because RegenerateFacebookPageToken writes the database
                // but not dt. The key is taken from the row itself, so this works whichever of the
                // two lookups found it.
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + dt.Rows[0]["FB_PAGE_ID"].ToString().Replace("'", "''") + "'");
            }
            // The token travels in the query string, and json_data holds only the body, so the log
            // row never holds the token.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/me/messages?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // Serialized body shape: {"recipient":{"id":...},"message":{"text":...}}. Serializing
            // the text keeps quotes and newlines in msg valid JSON.
            json_data = JsonConvert.SerializeObject(new
            {
                recipient = new { id = recipientId },
                message = new { text = msg }
            });
            // Disposing the writer flushes and closes the request stream; the body must be
            // complete before GetResponse sends the request.
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json_data);
            }
            // A 4xx or 5xx status makes GetResponse throw a WebException, so error replies reach
            // the catch below rather than ret here.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = " Error Message:" + ex.Message;
            // Response is null when no reply arrived, such as a timeout or DNS failure, so the
            // exception message is kept.
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Message:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = " Error Message:" + ex.Message;
        }
        finally
        {
            // Apostrophes are removed, not doubled, before the log insert, so logged text loses
            // them: "don't" is stored as "dont". Running in finally logs success and failure
            // alike.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
        return ret;
    }

    /// <summary>
    /// Same lookup, token renewal and error handling as FaceBookSendMsg; only the body differs,
    /// carrying sender_action typing_on and no message.
    /// </summary>
    public string FaceBookSendTyping(string recipientId, string Page_ID)
    {
        string ret = "", json_data = "";
        try
        {
            // Falls back to recipientId when Page_ID matches no row, as in FaceBookSendMsg.
            var dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + (Page_ID ?? "").Replace("'", "''") + "'");
            if (dt.Rows.Count <= 0)
            {
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + (recipientId ?? "").Replace("'", "''") + "'");
            }
            // Over 55 days since Last_Update triggers a token renewal and a fresh read of the row.
            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + dt.Rows[0]["FB_PAGE_ID"].ToString().Replace("'", "''") + "'");
            }
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/me/messages?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // Body is {"recipient":{"id":...},"sender_action":"typing_on"}.
            json_data = JsonConvert.SerializeObject(new
            {
                recipient = new { id = recipientId },
                sender_action = "typing_on"
            });
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json_data);
            }
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = " Error Message:" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Message:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = " Error Message:" + ex.Message;
        }
        finally
        {
            // Logs the reply or error text together with the typing request body.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
        return ret;
    }

    /// <summary>
    /// Posts a reply under the given comment or post id. Error text starts with "API ERROR
    /// Comment:" when the server answered, otherwise " Error Comment :".
    /// </summary>
    public string FaceBookSendComment(string comment, string CommentId, string Page_ID)
    {
        string ret = "", json_data = "";
        try
        {
            // Unlike the inline lookups, GetOmniDetail has no fallback; an unknown page gives an
            // empty table, and Rows[0] on the next line throws into the general catch.
            var dt = GetOmniDetail(Page_ID);
            // This path has no version segment, unlike the messaging calls, so the API applies its
            // own default version.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + CommentId + "/comments?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            json_data = JsonConvert.SerializeObject(new
            {
                message = comment,
            });
            // Body is {"message":comment}; the writer is closed before the request is sent.
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json_data);
            }
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = " Error Comment :" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Comment:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = " Error Comment :" + ex.Message;
        }
        finally
        {
            // Apostrophes are stripped from both logged values before insertion.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
        return ret;
    }

    /// <summary>
    /// Deletes a comment by sending a GET with method=delete in the query string rather than an
    /// HTTP DELETE. Returns the reply body or error text.
    /// </summary>
    public string FacebookDeleteComment(string Page_ID, string Comment_Id)
    {
        string ret = "", json_data = "";
        try
        {
            var dt = GetOmniDetail(Page_ID);
            // The token is appended here only; json_data below records the URL without it.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + Comment_Id + "?method=delete&access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
            // This is the value logged in place of a body. Its host is fixed text, so it can
            // differ from the requested URL when FacebookGraphUrl is set.
            json_data = "https://graph.facebook.com/" + Comment_Id + "?method=delete";
            httpWebRequest.ContentType = "application/json";
            // A GET has no body, so no request stream is written.
            httpWebRequest.Method = "GET";
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = " Error Comment :" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Comment:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = " Error Comment :" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
        return ret;
    }

    /// <summary>
    /// Returns the raw JSON reply, which holds first_name and last_name when the token can see that
    /// user, or error text starting with "API Error Comment :" or "API ERROR Comment:".
    /// </summary>
    public string GetFaceBookUserProfile(string Page_ID, string UserId)
    {
        string ret = "", json_data = "";
        try
        {
            var dt = GetOmniDetail(Page_ID);
            // Only first_name and last_name are requested, so the reply carries just those and the
            // id.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + UserId + "?fields=first_name,last_name&access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = "API Error Comment :" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Comment:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = "API Error Comment :" + ex.Message;
        }
        finally
        {
            // json_data is never set in this method, so the log row holds the reply with an empty
            // Headers value.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
        return ret;
    }

    /// <summary>
    /// Expects a table from an OMNI_SETUP query with at least one row and the columns Fb_User_Id,
    /// Fb_Page_Access_Token and FB_PAGE_ID. Only the database row changes; callers must read it
    /// again to see the new token.
    /// </summary>
    public void RegenerateFacebookPageToken(System.Data.DataTable dtFbDetails)
    {
        string ret = "", json_data = "";
        try
        {
            // The current page token authorizes the accounts request, so this works only while
            // that token is still accepted.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/" + dtFbDetails.Rows[0]["Fb_User_Id"].ToString() + "/accounts?access_token=" + dtFbDetails.Rows[0]["Fb_Page_Access_Token"]);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
                // Dynamic parsing reads data[].id and data[].access_token without declaring a
                // class for the reply.
                dynamic res = JsonConvert.DeserializeObject(ret);
                // First throws when no account in data has this page id; the general catch then
                // records the error and the row stays unchanged, so Last_Update stays old and the
                // next call tries again.
                dynamic page = ((IEnumerable<dynamic>)res.data).First(p => Convert.ToString(p.id) == dtFbDetails.Rows[0]["FB_PAGE_ID"].ToString());
                // Falls back to an empty string when the conversion yields null.
                string newToken = Convert.ToString(page.access_token) ?? "";
                // Writing Last_Update=GETDATE() resets LastUpdateDays to 0, so no further renewals
                // happen for another 55 days.
                FunctionClassObj.ExecuteCommand("UPDATE OMNI_Setup SET Fb_Page_Access_Token='" + newToken.Replace("'", "''") + "',Last_Update=GETDATE() WHERE FB_PAGE_ID='" + dtFbDetails.Rows[0]["FB_PAGE_ID"].ToString().Replace("'", "''") + "'");
                // ret is overwritten before the finally block, so the accounts reply, which holds
                // page tokens, is not what gets logged.
                ret = "Page access token regenerated";
            }
        }
        catch (WebException ex)
        {
            ret = "API Error Comment :" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR Comment:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = "API Error Comment :" + ex.Message;
        }
        finally
        {
            // Logs either the fixed success text or the error text; json_data stays empty here.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
    }

    /// <summary>
    /// Posts a text message to a fixed URL with no OMNI_SETUP lookup and no token renewal. The
    /// outcome is only logged, never returned.
    /// </summary>
    public void CallFBFunction(string msg, string recipient)
    {
        string ret = "", json_data = "";
        try
        {
            // Page and token are part of this literal URL and not read from configuration or the
            // database.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://graph.facebook.com/YOUR_PAGE_ID/messages?access_token=YOUR_PAGE_ACCESS_TOKEN");
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // Same body shape as FaceBookSendMsg: recipient.id and message.text.
            json_data = JsonConvert.SerializeObject(new
            {
                recipient = new { id = recipient },
                message = new { text = msg }
            });
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json_data);
            }
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                ret = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            ret = "Error :" + ex.Message;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    using (var data = new StreamReader(response.GetResponseStream()))
                    {
                        ret = "API ERROR:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = "Error :" + ex.Message;
        }
        finally
        {
            // Logs the result together with the message body.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
        }
    }

    /// <summary>
    /// Returns the OMNI_SETUP row for a page with the extra LastUpdateDays column, renewing the
    /// token first when it is more than 55 days old. An unknown page yields an empty table with no
    /// error.
    /// </summary>
    public System.Data.DataTable GetOmniDetail(string Page_Id)
    {
        var dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM Omni_SETUP WHERE Fb_Page_Id='" + (Page_Id ?? "").Replace("'", "''") + "'");
        // Renewal needs Rows[0]; with no rows, the empty table is returned as it is.
        if (dt.Rows.Count > 0)
        {
            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                // Read again with the same Page_Id so the returned table holds the new token and
                // Last_Update.
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM Omni_SETUP WHERE Fb_Page_Id='" + (Page_Id ?? "").Replace("'", "''") + "'");
            }
        }
        return dt;
    }

    /// <summary>
    /// async void lets callers start the lead import without waiting; they cannot await it or
    /// observe its completion. Callers who need to wait should use the Task from GetLeadFromFB.
    /// </summary>
    public static async void GetLeadFromFbAsync(string LeadgenId, string Page_ID)
    {
        await GetLeadFromFB(LeadgenId, Page_ID);
    }

    /// <summary>
    /// Fetches one lead by id on a thread-pool thread, adds any missing answer columns to
    /// FaceBook_LEAD, then inserts one row. It does not check token age or renew the token.
    /// </summary>
    public static System.Threading.Tasks.Task GetLeadFromFB(string LeadgenId, string Page_ID)
    {
        return System.Threading.Tasks.Task.Run(() =>
        {
            string ret = "", json_data = "";
            // A local instance, because this static method cannot use the instance field and each
            // task gets its own helper.
            FunciotnClass FunctionClassObj = new FunciotnClass();
            try
            {
                // No LastUpdateDays here and no fallback lookup; an unknown page makes Rows[0]
                // throw into the general catch.
                var dt = FunctionClassObj.GetData("SELECT * FROM OMNI_SETUP WHERE FB_PAGE_ID='" + (Page_ID ?? "").Replace("'", "''") + "'");
                // The URL without the token is kept in json_data, so the log records which lead
                // was fetched but not the token.
                json_data = GraphUrl + "v4.0/" + LeadgenId + "/";
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(json_data + "?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    ret = streamReader.ReadToEnd();
                    // Newtonsoft parses created_time into a DateTime; field_data carries one name
                    // and its list of values per form question.
                    RootObjectFBLead u = Newtonsoft.Json.JsonConvert.DeserializeObject<RootObjectFBLead>(ret);
                    string colValueStr = "";
                    // Fixed columns first; one column per answer is appended in the loop below.
                    string colStr = "INSERT INTO FaceBook_LEAD(PID,CID,CREATED_TIME,Id,PAGE_ID";
                    // PID and CID go in unquoted, exactly as read from OMNI_SETUP. The time uses
                    // the pattern "yyyyMMdd HH:mm:ss" with the invariant culture, so the text does
                    // not depend on the server's locale.
                    colValueStr = colValueStr + dt.Rows[0]["PID"].ToString() + "," + dt.Rows[0]["CID"].ToString() + ",'" + u.created_time.ToString("yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "','" + (u.id ?? "").Replace("'", "''") + "','" + (Page_ID ?? "").Replace("'", "''") + "'";
                    // A null field_data throws here, and the general catch records it; nothing is
                    // inserted.
                    for (int i = 0; u.field_data.Count > i; i++)
                    {
                        // Brackets quote the column name and a "]" inside it is doubled: a field
                        // named a]b becomes [a]]b].
                        colStr = colStr + ",[" + (u.field_data[i].name ?? "").Replace("]", "]]") + "]";
                        // Each answer gets its own NVARCHAR(500) column, so a new form question
                        // adds a column to FaceBook_LEAD.
                        FunctionClassObj.AddColumn("FaceBook_LEAD", u.field_data[i].name, "NVARCHAR(500)");
                        // Several values for one answer are joined with commas, e.g.
                        // ["red","blue"] becomes N'red,blue'. A null values list makes String.Join
                        // throw into the general catch.
                        colValueStr = colValueStr + ",N'" + String.Join(",", u.field_data[i].values).Replace("'", "''") + "'";
                    }
                    // With no answers, only the fixed columns exist and no row is inserted.
                    if (u.field_data.Count > 0)
                    {
                        colStr = colStr + ") VALUES(" + colValueStr + ")";
                        FunctionClassObj.ExecuteCommand(colStr);
                    }
                }
            }
            catch (WebException ex)
            {
                ret = " Error Message:" + ex.Message;
                if (ex.Response != null)
                {
                    using (var response = (HttpWebResponse)ex.Response)
                    {
                        using (var data = new StreamReader(response.GetResponseStream()))
                        {
                            ret = "API ERROR Message:" + data.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ret = " Error Message:" + ex.Message;
            }
            finally
            {
                // On success the logged ret is the full lead JSON, with its apostrophes removed.
                FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + ret.Replace("'", "") + "','" + json_data.Replace("'", "") + "')");
            }
        });
    }

    /// <summary>
    /// This group of classes mirrors JSON of the form {object, entry:[{id, time, changes:[{field,
    /// value}]}]} for likes.
    /// </summary>
    public class FbLikeFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class FbLikeValue
    {
        public FbLikeFrom from { get; set; }
        public string parent_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string item { get; set; }
        /// <summary>
        /// created_time and time are integers here, unlike RootObjectFBLead.created_time, which is
        /// parsed as a DateTime.
        /// </summary>
        public int created_time { get; set; }
    }

    public class FbLikeChange
    {
        public string field { get; set; }
        public FbLikeValue value { get; set; }
    }

    public class FbLikeEntry
    {
        public List<FbLikeChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    public class FbLikeRootObject
    {
        public List<FbLikeEntry> entry { get; set; }
        /// <summary>
        /// The @ prefix makes the C# keyword usable as a name, so this binds to the JSON property
        /// "object".
        /// </summary>
        public string @object { get; set; }
    }


    /// <summary>
    /// Same entry and changes layout as the like classes, with comment_id, message and the parent
    /// post added to the value.
    /// </summary>
    public class FbCommentFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class FbCommentPost
    {
        public string type { get; set; }
        /// <summary>
        /// Newtonsoft parses this date text into a DateTime when reading JSON.
        /// </summary>
        public DateTime updated_time { get; set; }
        public string promotion_status { get; set; }
        public string permalink_url { get; set; }
        public string id { get; set; }
        public string status_type { get; set; }
        public bool is_published { get; set; }
    }

    public class FbCommentValue
    {
        public FbCommentFrom from { get; set; }
        public string item { get; set; }
        public string comment_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string parent_id { get; set; }
        public int created_time { get; set; }
        public FbCommentPost post { get; set; }
        public string message { get; set; }
    }

    public class FbCommentChange
    {
        public string field { get; set; }
        public FbCommentValue value { get; set; }
    }

    public class FbCommentEntry
    {
        public List<FbCommentChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    public class FbCommentRootObject
    {
        public List<FbCommentEntry> entry { get; set; }
        public string @object { get; set; }
    }


    /// <summary>
    /// Same layout as the like classes, with reaction_type added to the value.
    /// </summary>
    public class FbReactFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class FbReactValue
    {
        public string reaction_type { get; set; }
        public FbReactFrom from { get; set; }
        public string parent_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string item { get; set; }
        public int created_time { get; set; }
    }

    public class FbReactChange
    {
        public string field { get; set; }
        public FbReactValue value { get; set; }
    }

    public class FbReactEntry
    {
        public List<FbReactChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    public class FbReactRootObject
    {
        public List<FbReactEntry> entry { get; set; }
        public string @object { get; set; }
    }

    /// <summary>
    /// This group of classes mirrors Messenger JSON: entry holds messaging items, each with sender,
    /// recipient, timestamp and message.
    /// </summary>
    public class FBMessageSender
    {
        public string id { get; set; }
    }

    public class FBMessageRecipient
    {
        public string id { get; set; }
    }

    public class FBMessage
    {
        public string mid { get; set; }
        public int seq { get; set; }
        public string text { get; set; }
    }

    public class FBMessaging
    {
        public FBMessageSender sender { get; set; }
        public FBMessageRecipient recipient { get; set; }
        /// <summary>
        /// Int64 here, while the like, comment and reaction classes use int for their times.
        /// </summary>
        public Int64 timestamp { get; set; }
        public FBMessage message { get; set; }
    }

    public class FBMessageEntry
    {
        public string id { get; set; }
        public Int64 time { get; set; }
        public List<FBMessaging> messaging { get; set; }
    }

    public class FBMessageRootObject
    {
        public string @object { get; set; }
        public List<FBMessageEntry> entry { get; set; }
    }

    /// <summary>
    /// One form answer: name becomes a FaceBook_LEAD column and values are joined into its cell by
    /// GetLeadFromFB.
    /// </summary>
    public class FieldData
    {
        public string name { get; set; }
        public List<string> values { get; set; }
    }

    /// <summary>
    /// Target type for the lead reply read in GetLeadFromFB.
    /// </summary>
    public class RootObjectFBLead
    {
        /// <summary>
        /// Formatted with the invariant culture before insertion, so the parsed value must be a
        /// valid DateTime.
        /// </summary>
        public DateTime created_time { get; set; }
        public string id { get; set; }
        public List<FieldData> field_data { get; set; }
    }

    /// <summary>
    /// Token reply shape; expires_in is a string, so it is not read as a number when deserialized.
    /// </summary>
    public class FB_Access_Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
    }
}
