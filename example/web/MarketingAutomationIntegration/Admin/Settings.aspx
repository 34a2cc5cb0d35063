<%@ Page Language="C#" %>
<%@ Register TagPrefix="sf" TagName="Settings" Src="~/modules/EPiServer.MarketingAutomationIntegration.Salesforce/Views/Admin/Settings.ascx" %>
<!DOCTYPE html>
<html>
<head><title>Marketing automation: Salesforce</title></head>
<body>
    <h1>Marketing automation provider settings</h1>
    <form id="adminForm" runat="server"><sf:Settings ID="providerSettings" runat="server" /></form>
</body>
</html>
