namespace EPiServer.MarketingAutomationIntegration.Salesforce.Views.Admin
{
	public partial class Settings
	{
		protected global::System.Web.UI.WebControls.PlaceHolder uxSettings;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl pErrorMessage;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl pStatusMessage;
		protected global::System.Web.UI.WebControls.Label lblEmail;
		protected global::System.Web.UI.WebControls.TextBox uxEmail;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator emailRequired;
		protected global::System.Web.UI.WebControls.Label lblPassword;
		protected global::System.Web.UI.WebControls.TextBox uxPassword;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator passwordRequired;
		protected global::System.Web.UI.WebControls.Label lblUserKey;
		protected global::System.Web.UI.WebControls.TextBox uxUserKey;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator userKeyRequired;
		protected global::System.Web.UI.WebControls.Label lblAccountType;
		protected global::System.Web.UI.WebControls.DropDownList uxAccountType;
		protected global::System.Web.UI.WebControls.Label lblUpdateEntity;
		protected global::System.Web.UI.WebControls.DropDownList uxUpdateEntity;
		protected global::System.Web.UI.WebControls.Button uxSave;
	}
}
