<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChangePassword.aspx.cs" Inherits="Drasatro.WebPages.Account.ChangePassword" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Change password</title></head>
<body>
    <form id="MainForm" runat="server">
        <h2>Change password</h2>
        <asp:ChangePassword ID="ChangeUserPassword" runat="server" OnChangedPassword="ChangeUserPassword_ChangedPassword" />
    </form>
</body>
</html>
