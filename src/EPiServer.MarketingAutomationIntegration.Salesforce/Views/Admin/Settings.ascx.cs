/*
 * Admin user control for editing the active Salesforce provider's credentials and entity-update
 * option. Page_Load fetches the stored settings on every request. It fills and prefills the form
 * only on the first request, and sets the translated labels every time. The save handler runs
 * after Page_Load and compares the form with the settings that Page_Load fetched. It writes back
 * through the provider only when something differs, then shows a status panel or a translated
 * error with the exception message.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Views.Admin
{
	using System;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using log4net;
	using EPiServer.MarketingAutomationIntegration.Core;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;

	public partial class Settings : UserControlBase
	{
		private SalesforceProvider CurrentProvider
		{
			// The "as" cast yields null when the active provider is not a SalesforceProvider.
			get { return WorkingContext.Current.ActiveProvider as SalesforceProvider; }
		}

		public SalesforceSettings SalesforceSettings { get; set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			// This runs on postbacks too, which gives uxSave_OnClick the stored values for its
			// change check.
			SalesforceSettings = CurrentProvider.Settings as SalesforceSettings;

			if (!Page.IsPostBack)
			{
				// Items are added only on the first request. The lower-case "true"/"false" values
				// are what Convert.ToBoolean parses on save.
				uxUpdateEntity.Items.AddRange(new[] {
										new ListItem() { Text = Translate("/EPiServer/salesforce/admin/liCreateNewEntity"), Value = "false" },
										new ListItem() { Text = Translate("/EPiServer/salesforce/admin/liUpdateExistingEntity"), Value = "true" }});

				// The form is prefilled only when both user name and token are stored. The
				// password box is never filled.
				if (SalesforceSettings != null && !string.IsNullOrEmpty(SalesforceSettings.UserName) && !string.IsNullOrEmpty(SalesforceSettings.Token))
				{
					uxEmail.Text = SalesforceSettings.UserName;
					uxUserKey.Text = SalesforceSettings.Token;
					// bool.ToString gives "True"/"False", so it is lowered to match the lower-case
					// item values.
					uxAccountType.SelectedValue = SalesforceSettings.IsSandbox.ToString().ToLower();
					uxUpdateEntity.SelectedValue = SalesforceSettings.UpdateEntity.ToString().ToLower();
				}
			}

			// The labels are set on every request, postbacks included.
			lblEmail.Text = Translate("/EPiServer/salesforce/admin/lblEmail");
			lblPassword.Text = Translate("/EPiServer/salesforce/admin/lblPassword");
			lblUserKey.Text = Translate("/EPiServer/salesforce/admin/lblUserKey");
			lblAccountType.Text = Translate("/EPiServer/salesforce/admin/lblAccountType");
			lblUpdateEntity.Text = Translate("/EPiServer/salesforce/admin/lblUpdateEntity");
			uxSave.Text = Translate("/EPiServer/salesforce/admin/savebtn");
			uxSettings.Visible = true;
		}

		protected void uxSave_OnClick(object sender, EventArgs e)
		{
			pErrorMessage.Visible = false;
			pStatusMessage.Visible = false;
			if (Page.IsValid)
			{
				try
				{
					bool bIsNewSettings = false;
					bool bSettingsHasChanged = false;

					// With no stored settings, a blank object is created and flagged as new, which
					// forces a save below.
					if (SalesforceSettings == null)
					{
						SalesforceSettings = new SalesforceSettings()
						{
							UserName = String.Empty,
							Password = String.Empty,
							Token = String.Empty,
							IsSandbox = false,
							UpdateEntity = false
						};
						bIsNewSettings = true;
					}

					// Any empty stored credential forces a rewrite. The user name is compared
					// case-insensitively, while password and token must match exactly. For
					// example, stored "User" against typed "user", with everything else equal,
					// saves nothing.
					if (bIsNewSettings
						|| String.IsNullOrEmpty(SalesforceSettings.UserName)
						|| String.IsNullOrEmpty(SalesforceSettings.Password)
						|| String.IsNullOrEmpty(SalesforceSettings.Token)
						|| SalesforceSettings.UserName.ToLower() != uxEmail.Text.ToLower()
						|| SalesforceSettings.Password != uxPassword.Text
						|| SalesforceSettings.Token != uxUserKey.Text
						|| SalesforceSettings.IsSandbox != Convert.ToBoolean(uxAccountType.SelectedValue)
						|| SalesforceSettings.UpdateEntity != Convert.ToBoolean(uxUpdateEntity.SelectedValue)
						)
					{
						SalesforceSettings.UserName = uxEmail.Text;
						SalesforceSettings.Password = uxPassword.Text;
						SalesforceSettings.Token = uxUserKey.Text;
						SalesforceSettings.IsSandbox = Convert.ToBoolean(uxAccountType.SelectedValue);
						SalesforceSettings.UpdateEntity = Convert.ToBoolean(uxUpdateEntity.SelectedValue);
						// LastUpdated is stamped only when the values actually change.
						SalesforceSettings.LastUpdated = DateTime.Now;

						bSettingsHasChanged = true;
					}

					if (bSettingsHasChanged)
					{
						// When nothing changed, the provider is not called, but the status message
						// is still shown.
						CurrentProvider.SaveSettings(SalesforceSettings);
					}

					uxSettings.Visible = true;
					pStatusMessage.Visible = true;
					pErrorMessage.Visible = false;
				}
				catch (Exception ex)
				{
					pErrorMessage.Visible = true;
					// The status panel stays hidden because it was cleared at the start of the
					// handler. Parse errors from Convert.ToBoolean also end up here.
					pErrorMessage.InnerText = Translate("/EPiServer/salesforce/admin/errorauthentication") + ":" + ex.Message;
				}
			}
		}
	}
}
