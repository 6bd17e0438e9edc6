<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Log in</title></head>
<body>
    <form id="MainForm" runat="server">
        <h2>Log in</h2>
        <asp:Login ID="LoginUser" runat="server" CreateUserText="Register" CreateUserUrl="~/Account/Register.aspx" />
    </form>
</body>
</html>
