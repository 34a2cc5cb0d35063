<%@ Page Language="C#" AutoEventWireup="true" Inherits="Episerver.Marketing.Connector.Salesforce.Views.Admin.Settings" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Salesforce Connector</title></head>
<body>
    <form id="connectorForm" runat="server"></form>
</body>
</html>
