<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Roles_.aspx.cs" Inherits="Drasatro.WebPages.Admin.Roles_" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Roles</title></head>
<body>
    <form id="MainForm" runat="server">
        <h2>Roles</h2>
        <asp:DataGrid ID="RolesGrid" runat="server" />
        <asp:Panel ID="NavigationPanel" runat="server">
            Page <asp:Label ID="CurrentPageLabel" runat="server" /> of <asp:Label ID="TotalPagesLabel" runat="server" />
            <asp:LinkButton ID="PreviousButton" runat="server" Text="Previous" OnClick="PreviousButton_OnClick" />
            <asp:LinkButton ID="NextButton" runat="server" Text="Next" OnClick="NextButton_OnClick" />
        </asp:Panel>
    </form>
</body>
</html>
