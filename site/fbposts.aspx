<%@ Page Language="C#" AutoEventWireup="true" Inherits="fbPosts" %>

<!DOCTYPE html>

<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title>Facebook posts</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <asp:Repeater ID="rptFbPost" runat="server" OnItemDataBound="rptFbPost_ItemDataBound">
                    <ItemTemplate>
                        <div class="post">
                            <asp:Label ID="item" runat="server" Text='<%# Eval("item") %>' Visible="false" />
                            <a href='ChatNotifications/viewitemdetails.aspx?PostId=<%# HttpUtility.UrlEncode(Eval("Post_Id").ToString()) %>'>
                                <asp:Image ID="imgpost" runat="server" ImageUrl='<%# Eval("Post_link") %>' />
                                <html5:HtmlVideo ID="videoTag" runat="server" controls="controls" />
                                <p class="message"><%# HttpUtility.HtmlEncode(Eval("Post_message")) %></p>
                            </a>
                            <span class="time"><%# Eval("Created_time") %></span>
                            <span class="likes"><%# Eval("like_count1") %></span>
                            <span class="comments"><%# Eval("Comment_Count1") %></span>
                            <span class="unseen" style='display:<%# Eval("ShowSpan") %>'><%# Eval("IsSeen") %></span>
                        </div>
                    </ItemTemplate>
                </asp:Repeater>
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
