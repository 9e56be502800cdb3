<%@ Page Language="C#" AutoEventWireup="true" Inherits="ChatNotifications_ViewItemDetails" %>

<!DOCTYPE html>

<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title>Post</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div class="post">
                    <asp:Label ID="pagename" runat="server" CssClass="page" />
                    <asp:Label ID="posttime" runat="server" CssClass="time" />
                    <asp:Image ID="post_image" runat="server" />
                    <html5:HtmlVideo ID="videoTag" runat="server" controls="controls" />
                    <asp:Label ID="post_message" runat="server" CssClass="message" />
                    <asp:Label ID="like_Count" runat="server" CssClass="likes" />
                    <asp:Repeater ID="rptLikeName" runat="server">
                        <ItemTemplate><span class="liker"><%# HttpUtility.HtmlEncode(Eval("Comment_By")) %></span></ItemTemplate>
                    </asp:Repeater>
                    <asp:Label ID="comment_count" runat="server" CssClass="comments" />
                </div>
                <asp:Repeater ID="rptcomment" runat="server" OnItemDataBound="rptcomment_ItemDataBound">
                    <ItemTemplate>
                        <div class="comment">
                            <asp:Label ID="lblComment_Id" runat="server" Text='<%# Eval("Comment_Id") %>' Visible="false" />
                            <b><%# HttpUtility.HtmlEncode(Eval("Comment_By")) %></b>
                            <span class="text"><%# HttpUtility.HtmlEncode(Eval("Comment")) %></span>
                            <asp:LinkButton ID="lnkDeleteCmt" runat="server" Text="Delete" CommandArgument='<%# Eval("Comment_Id") %>' OnClick="lnkDeleteCmt_Click" />
                            <asp:Repeater ID="rptChildComment" runat="server">
                                <ItemTemplate>
                                    <div class="reply">
                                        <b><%# HttpUtility.HtmlEncode(Eval("Comment_By")) %></b>
                                        <span class="text"><%# HttpUtility.HtmlEncode(Eval("Comment")) %></span>
                                        <asp:LinkButton ID="lnkchlDeleteCmt" runat="server" Text="Delete" CommandArgument='<%# Eval("Comment_Id") %>' OnClick="lnkchlDeleteCmt_Click" />
                                    </div>
                                </ItemTemplate>
                            </asp:Repeater>
                            <asp:TextBox ID="txtCommentBox" runat="server" />
                            <asp:LinkButton ID="lnkReply" runat="server" Text="Reply" ToolTip='<%# Container.ItemIndex %>' CommandArgument='<%# Eval("Comment_Id") %>' OnClick="postComment_Click1" />
                        </div>
                    </ItemTemplate>
                </asp:Repeater>
                <asp:TextBox ID="txtCommentBox" runat="server" />
                <asp:LinkButton ID="postComment" runat="server" Text="Comment" OnClick="postComment_Click" />
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:UpdateProgress ID="UpdateProgress1" runat="server" AssociatedUpdatePanelID="UpdatePanel1">
            <ProgressTemplate>Please wait…</ProgressTemplate>
        </asp:UpdateProgress>
    </form>
</body>
</html>
