<%@ Control Language="C#" AutoEventWireup="true" Inherits="Episerver.Marketing.Connector.Salesforce.Views.Admin.SettingsControl" %>
<h2 id="controlDescription" runat="server"></h2>
<p id="pErrorMessage" runat="server" class="error" visible="false"></p>
<p id="pStatusMessage" runat="server" class="status" visible="false"></p>
<div>
    <asp:Label ID="lblConnectorName" runat="server" AssociatedControlID="uxConnectorName" Text="Name" />
    <asp:TextBox ID="uxConnectorName" runat="server" />
    <asp:Label ID="uxConnectorNameRequired" runat="server" Text="*" />
</div>
<div>
    <asp:Label ID="lblEmail" runat="server" AssociatedControlID="uxEmail" />
    <asp:TextBox ID="uxEmail" runat="server" />
    <asp:Label ID="uxEmailRequired" runat="server" Text="*" />
</div>
<div>
    <asp:Label ID="lblPassword" runat="server" AssociatedControlID="uxPassword" />
    <asp:TextBox ID="uxPassword" runat="server" />
    <asp:Label ID="uxPasswordRequired" runat="server" Text="*" />
</div>
<div>
    <asp:Label ID="lblUserKey" runat="server" AssociatedControlID="uxUserKey" />
    <asp:TextBox ID="uxUserKey" runat="server" />
    <asp:Label ID="uxUserKeyRequired" runat="server" Text="*" />
</div>
<div>
    <asp:Label ID="lblAccountType" runat="server" AssociatedControlID="uxAccountType" />
    <asp:DropDownList ID="uxAccountType" runat="server">
        <asp:ListItem Value="false" Text="Production" />
        <asp:ListItem Value="true" Text="Sandbox" />
    </asp:DropDownList>
</div>
<div>
    <asp:Label ID="lblUpdateEntity" runat="server" AssociatedControlID="uxUpdateEntity" />
    <asp:DropDownList ID="uxUpdateEntity" runat="server" />
</div>
<p id="restConfigDescription" runat="server"></p>
<div>
    <asp:Label ID="lblConsumerKey" runat="server" AssociatedControlID="uxConsumerKey" />
    <asp:TextBox ID="uxConsumerKey" runat="server" />
</div>
<div>
    <asp:Label ID="lblConsumerSecret" runat="server" AssociatedControlID="uxConsumerSecret" />
    <asp:TextBox ID="uxConsumerSecret" runat="server" />
</div>
<div>
    <asp:Label ID="lblAsyncMode" runat="server" AssociatedControlID="uxAsyncMode" />
    <asp:CheckBox ID="uxAsyncMode" runat="server" />
</div>
<asp:Button ID="uxSave" runat="server" OnClick="SaveClick" />
<asp:Button ID="uxEdit" runat="server" Visible="false" />
<asp:Button ID="uxRemove" runat="server" Visible="false" />
