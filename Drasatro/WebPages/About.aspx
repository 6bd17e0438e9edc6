<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="About.aspx.cs" Inherits="Drasatro.WebPages.About" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>About</title></head>
<body>
    <form id="MainForm" runat="server">
        <h2>About</h2>
        <p>MyApp keeps its accounts, roles, profiles and sessions in a Cassandra table store.</p>
        <p><a href="Account/Register.aspx">Register</a> | <a href="Account/Login.aspx">Log in</a> | <a href="Account/ChangePassword.aspx">Change password</a> | <a href="Account/Logout.aspx">Log out</a></p>
    </form>
</body>
</html>
