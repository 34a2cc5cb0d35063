using System;
using Xunit;

namespace Tests
{
    /// <summary>Parts 001 and 003: the marketing-automation provider and the SOAP service, as the host runs them.</summary>
    [Collection("host")]
    public class ProviderTests
    {
        /// <summary>
        /// Relative to the host's WebForms site; Host.Post reads the page first and then posts its
        /// fields back.
        /// </summary>
        private const string SettingsPage = "MarketingAutomationIntegration/Admin/Settings.aspx";
        private readonly Host _host;

        public ProviderTests(Host host)
        {
            _host = host;
        }

        private void SignIn(bool updateEntity = true)
        {
            // The arguments are email, password, token, a sandbox flag and the update-entity flag.
            // The flag is lowered because bool.ToString gives "True".
            Assert.StartsWith("saved", _host.Run("settings admin@example.com secret TOKEN1 false " + updateEntity.ToString().ToLower()));
        }

        private string PostLead(string email, string lastName = "Doe")
        {
            // The form name contains a space, so it is quoted for the command line; the remaining
            // words are field=value pairs.
            return _host.Run("post-form \"[Salesforce] Lead\" LastName=" + lastName + " Company=ACME Email=" + email);
        }

        private static string NewEmail() => Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

        [Fact]
        public void ProviderStartsWithItsServicesAndName()
        {
            var answer = _host.Run("provider");
            Assert.Contains("Name=Salesforce", answer);
            // The services must be listed in exactly this order.
            Assert.Contains("services=AuthenticationService,ListService,ProfileService,ProgramService,ScoringService", answer);
        }

        [Fact]
        public void SavedSettingsMakeTheProviderReadyAndLinkTheDashboardToTheCrm()
        {
            SignIn();
            Assert.Contains("IsReady=True", _host.Run("provider"));
            Assert.Equal("https://login.salesforce.com", _host.Run("dashboard"));
        }

        [Fact]
        public void SettingsScreenSavesAfterSigningInAndShowsWhyItCannot()
        {
            Assert.Contains("Settings saved.", _host.Post(SettingsPage, "providerSettings$uxEmail=admin@example.com", "providerSettings$uxPassword=secret", "providerSettings$uxUserKey=TOKEN1", "providerSettings$uxSave=Save"));
            var refused = _host.Post(SettingsPage, "providerSettings$uxEmail=admin@example.com", "providerSettings$uxPassword=wrong", "providerSettings$uxUserKey=TOKEN1", "providerSettings$uxSave=Save");
            // On a wrong password, the CRM's fault code follows the fixed refusal text.
            Assert.Contains("Could not authenticate with Salesforce. :INVALID_LOGIN", refused);
            Assert.DoesNotContain("Settings saved.", refused);
        }

        [Fact]
        public void SettingsScreenRequiresEmailPasswordAndToken()
        {
            var page = _host.Post(SettingsPage, "providerSettings$uxEmail=", "providerSettings$uxPassword=", "providerSettings$uxUserKey=", "providerSettings$uxSave=Save");
            // With every field empty, the red required markers must show and nothing must be
            // saved.
            Assert.Contains("id=\"providerSettings_emailRequired\" style=\"color:Red;\">*", page);
            Assert.Contains("id=\"providerSettings_userKeyRequired\" style=\"color:Red;\">*", page);
            Assert.DoesNotContain("Settings saved.", page);
        }

        [Fact]
        public void PostedFormCreatesTheRecordAndSetsTheTrackingCookie()
        {
            SignIn();
            var email = NewEmail();
            var answer = PostLead(email);
            var lead = _host.Record("Lead", "Email", email);
            Assert.NotNull(lead);
            Assert.Equal("ACME", lead["Company"]);
            // The cookie name is _salesforcemai_trk_ plus the object name; its value is the new
            // record's id.
            Assert.Contains("_salesforcemai_trk_Lead=" + lead["Id"], answer);
        }

        [Fact]
        public void PostedFormWithAnInvalidEmailIsRefused()
        {
            SignIn();
            // An invalid email must be refused before anything reaches the CRM.
            Assert.Contains("email of profile is invalid", PostLead("not-an-email"));
            Assert.Null(_host.Record("Lead", "Email", "not-an-email"));
        }

        [Fact]
        public void FormThatIsNotTheProvidersCreatesNothing()
        {
            SignIn();
            var email = NewEmail();
            // Only the provider's own forms create records; "Newsletter" must leave nothing
            // behind.
            _host.Run("post-form Newsletter LastName=Doe Company=ACME Email=" + email);
            Assert.Null(_host.Record("Lead", "Email", email));
        }

        [Fact]
        public void SaveByObjectTypeUpdatesTheTrackedRecordWhenUpdateEntityIsOn()
        {
            SignIn(updateEntity: true);
            var email = NewEmail();
            PostLead(email);
            var id = _host.Record("Lead", "Email", email)["Id"];
            // In the numbering printed by database-lists, 3 is Lead. With update-entity on, the
            // save goes to the lead tracked by the cookie, so the answer names that lead's id.
            Assert.Equal("saved id=" + id, _host.Run("save 3 Phone=555"));
            Assert.Equal("555", _host.Record("Lead", "Email", email)["Phone"]);
        }

        [Fact]
        public void SaveByObjectTypeCreatesWhenUpdateEntityIsOff()
        {
            SignIn(updateEntity: false);
            var email = NewEmail();
            PostLead(email);
            var tracked = _host.Record("Lead", "Email", email)["Id"];
            // With update-entity off, the save creates a second lead: its id differs from the
            // tracked one, and the tracked lead gets no Phone.
            var answer = _host.Run("save 3 LastName=Roe Company=ACME Phone=777");
            Assert.NotEqual("saved id=" + tracked, answer);
            Assert.NotNull(_host.Record("Lead", "Id", answer.Substring("saved id=".Length)));
            Assert.False(_host.Record("Lead", "Email", email).ContainsKey("Phone"));
        }

        [Fact]
        public void TrackingCookieIsSetForTheObjectTypeAndSentBack()
        {
            // Setting the same cookie twice must still name one cookie; 2 is Contact in the
            // database-lists numbering.
            Assert.Equal("cookies set: _salesforcemai_trk_Contact", _host.Run("cookie 2 003000000000000042"));
            Assert.Equal("cookies set: _salesforcemai_trk_Contact", _host.Run("cookie 2 003000000000000042"));
            Assert.Contains("_salesforcemai_trk_Contact=003000000000000042", _host.Run("cookies"));
        }

        [Fact]
        public void ListsNameTheCrmObjects()
        {
            SignIn();
            // The two lists number differently: contact-lists starts at 1 and leaves out Case,
            // while database-lists starts at 0, includes Case and is ordered by name, not by
            // number.
            Assert.Equal("1:Account, 2:Campaign, 3:Contact, 4:Lead", _host.Run("contact-lists"));
            Assert.Equal("0:Account, 1:Campaign, 4:Case, 2:Contact, 3:Lead", _host.Run("database-lists"));
        }

        [Fact]
        public void ListColumnsAreTheCreateableFieldsInOrder()
        {
            SignIn();
            // Creatable fields in alphabetical order; 3 is Lead and 4 is Case.
            Assert.Equal("Company, Email, FirstName, LastName, Phone", _host.Run("columns 3"));
            Assert.Equal("Description, Status, Subject, SuppliedEmail", _host.Run("columns 4"));
        }

        [Fact]
        public void CurrentProfileIsTheTrackedRecord()
        {
            SignIn();
            var email = NewEmail();
            // A last name containing &, < and > must come back unchanged in the profile.
            PostLead(email, "Profiled&<Co>");
            var profile = _host.Run("profile");
            Assert.StartsWith("Email=" + email, profile);
            Assert.Contains("LastName=Profiled&<Co>", profile);
        }

        [Fact]
        public void SoapServiceDescribesReadsAndLogsOut()
        {
            SignIn();
            var email = NewEmail();
            PostLead(email, "Soap&<Co>");
            Assert.Equal("Account, Campaign, Contact, Lead, Case", _host.Run("soap-names"));
            Assert.Equal("Id, FirstName, LastName, Company, Email, Phone", _host.Run("soap-definitions Lead"));
            // The SOAP lookup must return the name containing & and < unchanged, along with the
            // company and email.
            Assert.Contains("LastName=Soap&<Co>; Company=ACME; Email=" + email, _host.Run("soap-get Lead Email=" + email));
            Assert.Equal("logged out", _host.Run("soap-logout"));
        }

        [Fact]
        public void QuotesAndBackslashesInLookupValuesAreEscaped()
        {
            SignIn();
            // A quote and a backslash in the email must still find the lead. The value built to
            // widen the query must match nothing, so the answer is empty.
            var email = "o'brien\\" + NewEmail();
            PostLead(email, "O'Brien");
            Assert.Contains("LastName=O'Brien", _host.Run("soap-get Lead Email=" + email));
            Assert.Equal("", _host.Run("soap-get Lead \"Email=x' OR Email != '\""));
        }

        [Fact]
        public void SignInIsRefusedForAWrongPasswordOrAnExpiredOne()
        {
            Assert.Contains("INVALID_LOGIN", _host.Run("settings admin@example.com wrong TOKEN1 false true"));
            // PasswordExpired is set on the shared Org, so finally clears it for the other tests.
            _host.Org.PasswordExpired = true;
            try
            {
                Assert.Equal("error: Salesforce password has expired", _host.Run("settings admin@example.com secret TOKEN1 false true"));
            }
            finally
            {
                _host.Org.PasswordExpired = false;
            }
        }

        [Fact]
        public void SandboxUsersSignInAtTheSandboxEndpointOnly()
        {
            // With a sandbox org, sign-in with the sandbox flag off is refused and with it on
            // succeeds. finally resets the org and signs in again, so the saved settings point
            // back at production for later tests.
            _host.Org.IsSandbox = true;
            try
            {
                Assert.Contains("INVALID_LOGIN", _host.Run("settings admin@example.com secret TOKEN1 false true"));
                Assert.StartsWith("saved", _host.Run("settings admin@example.com secret TOKEN1 true true"));
            }
            finally
            {
                _host.Org.IsSandbox = false;
                SignIn();
            }
        }
    }
}
