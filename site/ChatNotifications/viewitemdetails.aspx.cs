/*
 * Shows one social-media post named by the PostId query string, along with its comments, replies
 * and reaction names, and lets the user reply to the post or a comment, or delete a comment.
 * BindComments reads the post and its page from the database, fills the labels and repeaters, and
 * marks the post's comments as seen. The page id is kept in the pagename label's ToolTip, so later
 * postbacks reuse it through view state. Each handler sends its request to the remote service
 * through fbClassObj, stores the outcome with FunctionClassObj, shows an alert and then calls
 * BindComments again.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;


public partial class ChatNotifications_ViewItemDetails : System.Web.UI.Page
{
    /// <summary>
    /// Fields for the server controls declared in the page markup, matched by ID.
    /// </summary>
    protected ScriptManager ScriptManager1;
    protected Label pagename;
    protected Label posttime;
    protected Image post_image;
    protected HtmlVideo videoTag;
    protected Label post_message;
    protected Label like_Count;
    protected Repeater rptLikeName;
    protected Label comment_count;
    protected Repeater rptcomment;
    protected TextBox txtCommentBox;
    protected LinkButton postComment;
    protected UpdatePanel UpdatePanel1;
    protected UpdateProgress UpdateProgress1;
    protected HtmlForm form1;

    protected DefaultProfile Profile => (DefaultProfile)Context.Profile;

    protected HttpApplication ApplicationInstance => Context.ApplicationInstance;

    /// <summary>
    /// Shared helper that runs SQL text (GetData returns a DataTable, ExecuteCommand runs a
    /// statement) and converts strings with StringToInt.
    /// </summary>
    FunciotnClass FunctionClassObj = new FunciotnClass();

    fbClass fbClassObj = new fbClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        // Binding happens only on the first request; postbacks keep their values in view state,
        // and each handler calls BindComments itself once it has changed data.
        if (!IsPostBack)
        {
            BindComments();
        }
    }

    /// <summary>
    /// Doubles each single quote so the value can sit inside a quoted SQL string literal, e.g.
    /// O'Neil becomes O''Neil; null becomes an empty string.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }

    public void BindComments()
    {
        if (Request.QueryString["PostId"] != null)
        {
            DataTable dtTable = FunctionClassObj.GetData("select * from FACEBOOK_POST JOIN OMNI_Setup ON FACEBOOK_POST.Page_Id=OMNI_Setup.FB_Page_Id WHERE Post_Id='" + SqlEscape(Request.QueryString["PostId"]) + "'");
            // When no post matches, the controls keep their markup defaults and no row is marked
            // seen.
            if (dtTable.Rows.Count > 0)
            {
                pagename.Text = dtTable.Rows[0]["FB_Page_Name"].ToString();
                // The page id stored here is read back by every posting and deleting handler, so
                // it has to be set before they run.
                pagename.ToolTip = dtTable.Rows[0]["FB_Page_Id"].ToString();

                // Top-level comments have the post id as Parent_Id, and empty or deleted ones are
                // skipped; Show is 1 when the page itself wrote the comment.
                DataTable dtCmt = FunctionClassObj.GetData("select *,CONVERT(BIT,CASE WHEN Page_Id =Comment_from_Id THEN 'true' ELSE 'false' END) Show from Facebook_Comments WHERE Parent_Id='" + SqlEscape(Request.QueryString["PostId"]) + "' AND Comment!='' AND Del_Flag IS NULL");

                if (dtCmt.Rows.Count > 0)
                {
                    // Holds the first comment's id, or nothing when there are no comments.
                    comment_count.ToolTip = dtCmt.Rows[0]["Comment_Id"].ToString();
                }

                rptcomment.DataSource = dtCmt;
                rptcomment.DataBind();

                // A post whose item is "video" is shown through the video tag and the image is
                // hidden; any other kind goes the other way.
                if (dtTable.Rows[0]["item"].ToString() == "video")
                {
                    // The link is attribute-encoded and single quotes become &#39;, because the
                    // src value is wrapped in single quotes.
                    videoTag.InnerHtml = " <source src='" + HttpUtility.HtmlAttributeEncode(dtTable.Rows[0]["post_link"].ToString()).Replace("'", "&#39;") + "' type='video/mp4'>";
                    post_image.Style.Add("display", "none");
                }
                else
                {
                    post_image.ImageUrl = dtTable.Rows[0]["post_link"].ToString();
                    videoTag.Style.Add("display", "none");
                }
                post_message.Text = dtTable.Rows[0]["post_message"].ToString();
                like_Count.Text = FunctionClassObj.StringToInt(dtTable.Rows[0]["like_Count"].ToString()).ToString();
                comment_count.Text = FunctionClassObj.StringToInt(dtTable.Rows[0]["comment_count"].ToString()).ToString();
                posttime.Text = "Created on: " + dtTable.Rows[0]["created_time"].ToString();

                // Runs on every bind, including the rebinds after posting or deleting, so any new
                // comments are marked seen right away.
                FunctionClassObj.ExecuteCommand("UPDATE Facebook_Comments SET IsSeen=1 WHERE Post_Id='" + SqlEscape(Request.QueryString["PostId"]) + "' AND (IsSeen IS NULL OR IsSeen=0)");

                // Rows whose Item is 'reaction' supply the names shown under the like count.
                DataTable dtUserName = FunctionClassObj.GetData("SELECT Comment_By FROM Facebook_Comments WHERE POST_ID='" + SqlEscape(Request.QueryString["PostId"]) + "' AND Item='reaction'");

                rptLikeName.DataSource = dtUserName;
                rptLikeName.DataBind();
            }

        }
    }
    protected void postComment_Click(object sender, EventArgs e)
    {
      
        if (txtCommentBox.Text != "")
        {

            // Replies to the post itself; the post id from the query string is the target.
            var res = fbClassObj.FaceBookSendComment(txtCommentBox.Text, Request.QueryString["PostId"], pagename.ToolTip);

            // The service's error prefix is removed so the rest can be parsed as JSON; an id in
            // the result means the comment was created.
            dynamic resComment = Newtonsoft.Json.JsonConvert.DeserializeObject(res.Replace("API ERROR Comment:", ""));

            if (resComment.id != null)
            {
                // Stores the new comment with its returned id as an outgoing ('OUT') comment,
                // along with the user id taken from the session.
                FunctionClassObj.ExecuteCommand("EXEC ADDFaceBookComments'" + SqlEscape(pagename.ToolTip) + "','" + SqlEscape(Request.QueryString["PostId"]) + "','" + SqlEscape(resComment.id.ToString()) + "','" + SqlEscape(pagename.ToolTip) + "',N'" + SqlEscape(pagename.Text) + "','" + SqlEscape(Request.QueryString["PostId"]) + "',N'" + SqlEscape(txtCommentBox.Text) + "','comment','comment','OUT'," + FunctionClassObj.StringToInt(Convert.ToString(Session["UserId"])) + ",'add'");
                txtCommentBox.Text = "";
                // ScriptManager outputs only one script per type and key, so reusing "aaa" leaves
                // one alert in the response.
                ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('sucessfully comment on Facebook');", true);
            }
            else
            {
                ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('" + HttpUtility.JavaScriptStringEncode(res) + "');", true);
            }
            BindComments();
        }
    }

    protected void postComment_Click1(object sender, EventArgs e)
    {
        LinkButton linkDetails = (LinkButton)sender;
        // The clicked button's ToolTip holds the index of its repeater item, and its
        // CommandArgument holds the id of the comment being answered.
        RepeaterItem itemTask = rptcomment.Items[FunctionClassObj.StringToInt(linkDetails.ToolTip)];
        string commentID = linkDetails.CommandArgument;

        if (itemTask != null)
        {
            TextBox txtComment = (TextBox)itemTask.FindControl("txtCommentBox");

            if (txtComment.Text != "")
            {

                var res = fbClassObj.FaceBookSendComment(txtComment.Text, commentID, pagename.ToolTip);

                dynamic resComment = Newtonsoft.Json.JsonConvert.DeserializeObject(res.Replace("API ERROR Comment:", ""));

                if (resComment.id != null)
                {
                    // Same as posting to the post, but the parent is the comment id, so the reply
                    // appears under that comment in the nested repeater.
                    FunctionClassObj.ExecuteCommand("EXEC ADDFaceBookComments'" + SqlEscape(pagename.ToolTip) + "','" + SqlEscape(Request.QueryString["PostId"]) + "','" + SqlEscape(resComment.id.ToString()) + "','" + SqlEscape(pagename.ToolTip) + "',N'" + SqlEscape(pagename.Text) + "','" + SqlEscape(commentID) + "',N'" + SqlEscape(txtComment.Text) + "','comment','comment','OUT'," + FunctionClassObj.StringToInt(Convert.ToString(Session["UserId"])) + ",'add'");                    ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('sucessfully comment on Facebook');", true);
                    txtComment.Text = "";
                }
                else
                {
                    ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('" + HttpUtility.JavaScriptStringEncode(res) + "');", true);
                }
                BindComments();
            }
        }
    }
    /// <summary>
    /// Runs once for each top-level comment row and issues one query per row to load its replies;
    /// unlike top-level comments, empty replies are not filtered out.
    /// </summary>
    protected void rptcomment_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        Repeater rptChildComment = (Repeater)e.Item.FindControl("rptChildComment");
        Label lblCommentId = (Label)e.Item.FindControl("lblComment_Id");

        DataTable dt = FunctionClassObj.GetData("select *,CONVERT(BIT,CASE WHEN Page_Id =Comment_from_Id THEN 'true' ELSE 'false' END) Show from Facebook_Comments where parent_Id='" + SqlEscape(lblCommentId.Text) + "' AND Del_Flag IS NULL");

        rptChildComment.DataSource = dt;
        rptChildComment.DataBind();
    }

    protected void lnkDeleteCmt_Click(object sender, EventArgs e)
    {
        LinkButton lnk = (LinkButton)sender;
        string msg = DeleteComment(lnk.CommandArgument);

        ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');", true);

    }

    protected void lnkchlDeleteCmt_Click(object sender, EventArgs e)
    {
        LinkButton lnk = (LinkButton)sender;
        string msg = DeleteComment(lnk.CommandArgument);

        ScriptManager.RegisterClientScriptBlock(this, GetType(), "aaa", "alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');", true);
    }

    private string DeleteComment(string Comment_ID)
    {
        string res = fbClassObj.FacebookDeleteComment(pagename.ToolTip, Comment_ID);
        string msg = "";
        // Success is detected by the response containing "true"; any other response is shown to
        // the user as the message.
        if (res.Contains("true"))
        {
            // Rows are only flagged, not removed; every query here filters on Del_Flag IS NULL, so
            // the rebind below hides the comment.
            FunctionClassObj.ExecuteCommand("UPDATE Facebook_Comments SET Del_Flag=1 WHERE Comment_Id='" + SqlEscape(Comment_ID) + "'");
            msg = "comment remove successfully";
        }
        else
        {
            msg = res;
        }
        BindComments();
        return msg;
    }

}
