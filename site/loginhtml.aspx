<%@ Page Language="C#" AutoEventWireup="true" Inherits="loginhtml" %>

<!DOCTYPE html>

<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title></title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:DropDownList ID="InputlookingFor" runat="server" />
    </form>
</body>
</html>
