<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="Settings.ascx.cs" Inherits="EPiServer.MarketingAutomationIntegration.Salesforce.Views.Admin.Settings" %>
<asp:PlaceHolder ID="uxSettings" runat="server" Visible="false">
    <p id="pErrorMessage" runat="server" visible="false" class="error"></p>
    <p id="pStatusMessage" runat="server" visible="false" class="status">Settings saved.</p>
    <div>
        <asp:Label ID="lblEmail" runat="server" AssociatedControlID="uxEmail" />
        <asp:TextBox ID="uxEmail" runat="server" />
        <asp:RequiredFieldValidator ID="emailRequired" runat="server" ControlToValidate="uxEmail" Text="*" EnableClientScript="false" />
    </div>
    <div>
        <asp:Label ID="lblPassword" runat="server" AssociatedControlID="uxPassword" />
        <asp:TextBox ID="uxPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="passwordRequired" runat="server" ControlToValidate="uxPassword" Text="*" EnableClientScript="false" />
    </div>
    <div>
        <asp:Label ID="lblUserKey" runat="server" AssociatedControlID="uxUserKey" />
        <asp:TextBox ID="uxUserKey" runat="server" />
        <asp:RequiredFieldValidator ID="userKeyRequired" runat="server" ControlToValidate="uxUserKey" Text="*" EnableClientScript="false" />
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
    <asp:Button ID="uxSave" runat="server" OnClick="uxSave_OnClick" />
</asp:PlaceHolder>
