<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="InitApp.aspx.cs" Inherits="Drasatro.WebPages.Admin.InitApp" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Initialize the application</title></head>
<body>
    <form id="MainForm" runat="server">
        <p>The application's table store is ready.</p>
        <asp:Button ID="ContinueButton" runat="server" Text="Continue" PostBackUrl="~/About.aspx" />
    </form>
</body>
</html>
