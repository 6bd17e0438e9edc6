<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Logout.aspx.cs" Inherits="Drasatro.WebPages.Account.Logout" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Log out</title></head>
<body>
    <form id="MainForm" runat="server">
        <p>You have been logged out.</p>
        <asp:Button ID="ContinueButton" runat="server" Text="Continue" PostBackUrl="~/Account/Login.aspx" />
    </form>
</body>
</html>
