// Stand-in for the CRM server (it can't be had here): console start of CrmServer on 127.0.0.1.
// Options: --port N --user U --password P --token T --sandbox --password-expired --client-id K --client-secret S
// Standard input: "revoke" ends every session and token; "quit" (or end of input) stops.
using System;

namespace CrmStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var org = new Org();
            var port = 0;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--user": org.UserName = args[++i]; break;
                    case "--password": org.Password = args[++i]; break;
                    case "--token": org.SecurityToken = args[++i]; break;
                    case "--sandbox": org.IsSandbox = true; break;
                    case "--password-expired": org.PasswordExpired = true; break;
                    case "--client-id": org.ClientId = args[++i]; break;
                    case "--client-secret": org.ClientSecret = args[++i]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            using (var server = new CrmServer(org, port).Start())
            {
                Console.WriteLine("CRM stand-in listening on " + server.BaseAddress + " (user " + org.UserName + ", password " + org.Password
                    + ", token " + org.SecurityToken + ", client " + org.ClientId + "/" + org.ClientSecret + (org.IsSandbox ? ", sandbox" : "") + ")");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim() == "revoke")
                    {
                        org.RevokeAll();
                        Console.WriteLine("all sessions and tokens revoked");
                    }
                }
            }
        }
    }
}
