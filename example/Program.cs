// The start: plays the host for the add-ons with the CRM stand-in on 127.0.0.1, serves the three
// screens and runs typed commands, one per line, from standard input.
using System;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Optional arguments, in order: CRM port, WebForms port and MVC port.
            var crmPort = args.Length > 0 ? int.Parse(args[0]) : 18443;
            var webFormsPort = args.Length > 1 ? int.Parse(args[1]) : 18444;
            var mvcPort = args.Length > 2 ? int.Parse(args[2]) : 18445;
            var org = new CrmStandIn.Org();
            using (var crm = new CrmStandIn.CrmServer(org, crmPort).Start())
            {
                Console.WriteLine("CRM stand-in on " + crm.BaseAddress + ": user " + org.UserName + ", password " + org.Password + ", security token " + org.SecurityToken
                    + ", REST client " + org.ClientId + " / " + org.ClientSecret);
                var host = Screens.StartWebForms(crm.BaseAddress, webFormsPort);
                // The WebForms host's commands call PointAt inside their own application domain,
                // so it runs here as well for this domain, where the MVC host started next runs.
                Host.PointAt(crm.BaseAddress);
                Screens.StartMvc(mvcPort);
                Console.WriteLine("Provider settings screen: http://127.0.0.1:" + webFormsPort + "/MarketingAutomationIntegration/Admin/Settings.aspx");
                Console.WriteLine("Connector settings screen: http://127.0.0.1:" + webFormsPort + "/modules/Episerver.Marketing.Connector.Salesforce/Views/Admin/Settings.aspx");
                Console.WriteLine("Connector form (MVC): http://127.0.0.1:" + mvcPort + "/SalesforceConnector/GetConnectorForm?connectorId=" + Episerver.Marketing.Connector.Salesforce.Constants.SalesforceConnectorId);
                Console.WriteLine("Type 'help' for the commands.");
                string line;
                // Reading stops at end of input or at a line that is just quit.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Blank lines and lines starting with # are skipped without being echoed.
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                    Console.WriteLine("> " + line);
                    if (line.Trim() == "revoke")
                    {
                        org.RevokeAll();
                        Console.WriteLine("every CRM session and token revoked");
                    }
                    else Console.WriteLine(host.Execute(line));
                }
            }
        }
    }
}
