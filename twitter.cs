/*
 * Sends Twitter direct messages and typing indicators for one account, signing each request with
 * OAuth 1.0a. The constructor loads that account's four keys from its OMNI_Setup row, leaving them
 * empty when no row matches. Both public methods go through Post, which builds the URL from the
 * TwitterApiUrl setting, gets the header from AuthorizationHeader, and writes either a JSON body
 * or form fields. Post returns failures as text starting with " Error Message:" or "API ERROR
 * Message:" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

public class twitter
{
    FunciotnClass FunctionClassObj = new FunciotnClass();
    /// <summary>
    /// These are filled once by the constructor from the first matching row.
    /// </summary>
    string ConsumerKey = "", ConsumerSecret = "", AccessToken = "", AccessTokenSecret = "";

    public twitter(string Twitter_Id)
    {
        DataTable dt = new DataTable();
        FunctionClassObj.OpenConnection();
        try
        {
            SqlDataAdapter sda = new SqlDataAdapter("SELECT Twitter_Consumer_Key,Twitter_Consumer_Secret,Twitter_Access_Token,Twitter_Access_Token_Secret FROM OMNI_Setup WHERE Twitter_Id=@Twitter_Id", FunctionClassObj.Connection);
            // A null id is sent as an empty string, because AddWithValue given null leaves the
            // parameter without a value.
            sda.SelectCommand.Parameters.AddWithValue("@Twitter_Id", Twitter_Id ?? "");
            sda.Fill(dt);
        }
        finally
        {
            // Closing in finally releases the connection even when the query fails.
            FunctionClassObj.CloseConnection();
        }
        if (dt.Rows.Count > 0)
        {
            ConsumerKey = dt.Rows[0]["Twitter_Consumer_Key"].ToString();
            ConsumerSecret = dt.Rows[0]["Twitter_Consumer_Secret"].ToString();
            AccessToken = dt.Rows[0]["Twitter_Access_Token"].ToString();
            AccessTokenSecret = dt.Rows[0]["Twitter_Access_Token_Secret"].ToString();
        }
    }

    public string ReplyAsADirectMessage(string msg, string recipientId)
    {
        // This serialises to
        // {"event":{"type":"message_create","message_create":{"target":{"recipient_id":...},"message_data":{"text":...}}}}.
        // The @ is needed because event is a C# keyword.
        string json_data = JsonConvert.SerializeObject(new
        {
            @event = new
            {
                type = "message_create",
                message_create = new
                {
                    target = new { recipient_id = recipientId },
                    message_data = new { text = msg }
                }
            }
        });
        // A JSON body is not signed, so no form fields are passed to the signature.
        return Post("1.1/direct_messages/events/new.json", json_data, new Dictionary<string, string>());
    }

    public string DirectMessageTypingIndiator(string recipientId)
    {
        // With no JSON, recipient_id is sent as a form field, and that field is included in the
        // signature.
        return Post("1.1/direct_messages/indicate_typing.json", null, new Dictionary<string, string> { { "recipient_id", recipientId } });
    }

    // Sends the JSON body, or the form fields when there is no JSON; the form fields are signed too.
    private string Post(string path, string json_data, Dictionary<string, string> formParams)
    {
        string ret = "";
        try
        {
            string url = (ConfigurationManager.AppSettings["TwitterApiUrl"] ?? "https://api.twitter.com/") + path;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = json_data != null ? "application/json" : "application/x-www-form-urlencoded";
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers.Add("Authorization", AuthorizationHeader("POST", url, formParams));
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                // Form fields use the same EscapeDataString as the signature, so the sent values
                // match the signed ones.
                streamWriter.Write(json_data ?? string.Join("&", formParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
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
                        // When the error has a response, its body replaces the plain exception
                        // message.
                        ret = "API ERROR Message:" + data.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ret = " Error Message:" + ex.Message;
        }
        return ret;
    }

    // OAuth 1.0a, HMAC-SHA1: the signature covers the method, the URL, the oauth_ fields and the form fields.
    private string AuthorizationHeader(string method, string url, Dictionary<string, string> formParams)
    {
        var oauth = new Dictionary<string, string>
        {
            { "oauth_consumer_key", ConsumerKey },
            { "oauth_nonce", Guid.NewGuid().ToString("N") },
            { "oauth_signature_method", "HMAC-SHA1" },
            { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
            { "oauth_token", AccessToken },
            { "oauth_version", "1.0" }
        };
        // Keys and values are encoded first, then whole key=value strings are sorted in ordinal
        // order. For example, recipient_id=... sorts after every oauth_ pair, because "r" follows
        // "o".
        string parameters = string.Join("&", oauth.Concat(formParams)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
            .OrderBy(p => p, StringComparer.Ordinal));
        // The base string is METHOD&encoded URL&parameter string, with the parameter string
        // encoded a second time.
        string baseString = method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(parameters);
        using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(ConsumerSecret) + "&" + Uri.EscapeDataString(AccessTokenSecret))))
        {
            // The signature is added only after hashing, so it appears in the header but not in
            // the text it signs.
            oauth.Add("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))));
        }
        return "OAuth " + string.Join(", ", oauth.Select(p => Uri.EscapeDataString(p.Key) + "=\"" + Uri.EscapeDataString(p.Value) + "\""));
    }
}
