/*
 * Shows published Facebook posts, newest first, in a repeater with like, comment and
 * unseen-comment counts. The first load runs one grouped query and binds it; each bound row then
 * shows either its image or a video built from the image URL.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;



public partial class fbPosts : System.Web.UI.Page
{

    private FunciotnClass FunctionClassObj = new FunciotnClass();
    DataTable DT;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {

            // The left join keeps posts without comments; IsSeen counts unseen comments, and
            // ShowSpan is 'none' when that count is 0.
            DataTable dt = FunctionClassObj.GetData(@"SELECT FACEBOOK_POST.item,FACEBOOK_POST.Page_Id,FACEBOOK_POST.Post_Id,Created_time,Post_link,Post_message,Last_Update,ISNULL(FACEBOOK_POST.like_count,0)like_count1,ISNULL(FACEBOOK_POST.Comment_Count,0)Comment_Count1,SUM(CASE WHEN (IsSeen=0) THEN 1 ELSE 0 END) IsSeen,CASE WHEN SUM(CASE WHEN (IsSeen=0) THEN 1 ELSE 0 END)=0 THEN 'none' else '' END ShowSpan from FACEBOOK_POST 
                LEFT JOIN Facebook_Comments ON FACEBOOK_POST.Post_Id = Facebook_Comments.Post_Id
                where published = 1
                GROUP BY FACEBOOK_POST.item,FACEBOOK_POST.Page_Id, FACEBOOK_POST.Post_Id, Created_time, Post_link, Post_message, Last_Update,
                FACEBOOK_POST.like_count, FACEBOOK_POST.Comment_Count ORDER BY Created_time DESC");
            
            rptFbPost.DataSource = dt;
            rptFbPost.DataBind();
        }

    }

    protected void rptFbPost_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {

        Image imgpost = (Image)e.Item.FindControl("imgpost");
        HtmlVideo videoTag = (HtmlVideo)e.Item.FindControl("videoTag");
        // A row whose item label reads "video" hides the image and reuses its URL, HTML-encoded,
        // as the mp4 source.
        if (((Label)e.Item.FindControl("item")).Text == "video")
        {
            imgpost.Visible = false;

            videoTag.InnerHtml = " <source src='" + HttpUtility.HtmlEncode(imgpost.ImageUrl) + "' type='video/mp4'>";
        }
        else
        {
            // Other rows keep the image and hide the video element.
            videoTag.Attributes.Add("style", "display:none");
        }


    }

}
