/*
 * Provides the admin form for a Salesforce marketing connector, where stored credentials are shown
 * in text boxes, dropdowns and a checkbox, then validated, tested and saved. SaveClick builds a
 * credential dictionary from the form and calls TestCredentials on the connector. Only if that
 * returns true does it save through MarketingConnectorManager and reload the stored copy.
 * OnPreRender then calls SetData, which refills the form from storage, so the page shows the saved
 * state. Both methods share the currentCredentials field and a fixed set of dictionary keys, such
 * as "Username" and "Token", which must stay in step. A plug-in page class hosts the control in
 * the admin menu.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.UI;
using EPiServer.PlugIn;
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Episerver.Marketing.Connector.Salesforce.Views.Admin
{
    /// <summary>
    /// Form logic for one connector instance. Connector, the name box, the message paragraphs, the
    /// buttons and IsConnectorNameValid are inherited from the base control and are not declared
    /// here.
    /// </summary>
    public class SettingsControl : MarketingConnectorSettingsControl
    {
        /// <summary>
        /// Holds the credentials for this request. SaveClick sets it to the form values and then to
        /// the reloaded copy, and SetData sets it from storage when the connector has an instance
        /// id. If it is still null, SetData treats the connector as new.
        /// </summary>
        private ConnectorCredentials currentCredentials;

        /// <summary>
        /// Protected fields bound to server controls by ID, so a renamed markup control must be
        /// renamed here too.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl controlDescription;
        protected Label lblConnectorName;
        protected Label uxConnectorNameRequired;
        protected Label lblEmail;
        protected TextBox uxEmail;
        protected Label uxEmailRequired;
        protected Label lblPassword;
        protected TextBox uxPassword;
        protected Label uxPasswordRequired;
        protected Label lblUserKey;
        protected TextBox uxUserKey;
        protected Label uxUserKeyRequired;
        protected Label lblAccountType;
        protected DropDownList uxAccountType;
        protected Label lblUpdateEntity;
        protected DropDownList uxUpdateEntity;
        protected HtmlGenericControl restConfigDescription;
        protected Label lblConsumerKey;
        protected TextBox uxConsumerKey;
        protected Label lblConsumerSecret;
        protected TextBox uxConsumerSecret;
        protected Label lblAsyncMode;
        protected CheckBox uxAsyncMode;


        /// <summary>
        /// Runs after postback events such as SaveClick, so the form shows the result of a save.
        /// Any exception from SetData, such as a missing credential key, is shown as the error.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // The base pre-render runs first, and the form is then filled from storage, after any
            // click handler on this postback has finished.
            base.OnPreRender(e);
            try
            {
                SetData(Connector as SalesforceConnector);
            }
            catch (Exception ex)
            {
                pErrorMessage.InnerText = ex.Message;
                pErrorMessage.Visible = true;
                // Sets the inline display style as well as Visible. SaveClick resets this style to
                // empty when it hides the paragraph again.
                pErrorMessage.Style["display"] = "block";
            }
        }

        /// <summary>
        /// Performs the save when the save button is clicked
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event</param>
        protected void SaveClick(object sender, EventArgs e)
        {
            // Clears both messages first, so only the outcome of this click is shown.
            pErrorMessage.Visible = false;
            pStatusMessage.Visible = false;

            // If validation fails, nothing is tested or saved, and the marker labels set by
            // HasValidFields show which fields are missing.
            if (HasValidFields())
            {
                MarketingConnectorManager connectorManager = new MarketingConnectorManager();
                // The id and instance id come from the connector being edited, so the save and the
                // reload below address the same stored record.
                currentCredentials = new ConnectorCredentials()
                {
                    ConnectorId = Connector.Id,
                    ConnectorInstanceId = Connector.InstanceId,
                    ConnectorName = uxConnectorName.Text,
                    CredentialFields = new System.Collections.Generic.Dictionary<string, object>()
                };

                currentCredentials.CredentialFields.Clear();
                // These key names must match the ones SetData reads back. Each key is added once,
                // since Add throws on a duplicate key.
                currentCredentials.CredentialFields.Add("Username", uxEmail.Text);
                currentCredentials.CredentialFields.Add("Password", uxPassword.Text);
                currentCredentials.CredentialFields.Add("Token", uxUserKey.Text);
                currentCredentials.CredentialFields.Add("ConsumerKey", uxConsumerKey.Text);
                currentCredentials.CredentialFields.Add("ConsumerSecret", uxConsumerSecret.Text);
                // bool.ToString gives "True" or "False", which Convert.ToBoolean in SetData reads
                // back either way.
                currentCredentials.CredentialFields.Add("EnableAsyncMode", uxAsyncMode.Checked.ToString());
                // SelectedValue is the chosen item's value string. For the entity list it is
                // "false" for create new and "true" for update existing.
                currentCredentials.CredentialFields.Add("IsSandbox", uxAccountType.SelectedValue);
                currentCredentials.CredentialFields.Add("UpdateEntity", uxUpdateEntity.SelectedValue);           
                try
                {
                    // The entered credentials are checked before anything is written. An exception
                    // from the test, the save or the reload ends in the catch block below.
                    if ((Connector as SalesforceConnector).TestCredentials(currentCredentials))
                    {
                        connectorManager.SaveConnectorCredentials(currentCredentials);
                        // Reloads from storage so currentCredentials holds the saved copy rather
                        // than the form copy.
                        currentCredentials = connectorManager.GetConnectorCredentials(currentCredentials.ConnectorId.ToString(), currentCredentials.ConnectorInstanceId.ToString());
                        pErrorMessage.Visible = false;
                        pErrorMessage.Style["display"] = "";
                        pStatusMessage.Visible = true;
                        pStatusMessage.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/savesuccessfully");
                        pStatusMessage.Style["display"] = "block";
                        controlDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/controldescription") + " " + uxConnectorName.Text;
                        // The base save step runs only after storage has been written and the
                        // success message is set.
                        base.SaveClick();
                    }
                    else
                    {
                        // A false result writes nothing and shows only the authentication error.
                        pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/salesforce/admin/errorauthentication");
                        pErrorMessage.Visible = true;
                        pErrorMessage.Style["display"] = "block";
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is joined straight onto the localized error, with no
                    // separator added.
                    pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/salesforce/admin/errorauthentication") + ex.Message;
                    pErrorMessage.Visible = true;
                    pErrorMessage.Style["display"] = "block";
                    pStatusMessage.Visible = false;
                    pStatusMessage.Style["display"] = "";
                }
            }
        }

        /// <summary>
        /// Used to determine if the save button should be enabled
        /// </summary>
        /// <param name="enabled">True if the save button can be clicked</param>
        public override void EnableForm(bool enabled)
        {
            // Toggles all nine editable inputs together. The save, remove and edit buttons are not
            // changed here.
            uxConnectorName.Enabled = enabled;
            uxEmail.Enabled = enabled;
            uxPassword.Enabled = enabled;
            uxUserKey.Enabled = enabled;
            uxAccountType.Enabled = enabled;
            uxUpdateEntity.Enabled = enabled;
            uxConsumerKey.Enabled = enabled;
            uxConsumerSecret.Enabled = enabled;
            uxAsyncMode.Enabled = enabled;
        }

        /// <summary>
        /// Fills the form and localizes every label and button. It is called on each pre-render,
        /// both on first load and on postback.
        /// </summary>
        private void SetData(SalesforceConnector connector)
        {
            var mktConnectorManager = new MarketingConnectorManager();

            // An empty instance id means nothing is stored yet, so storage is not read and
            // currentCredentials keeps whatever value it already has.
            if (connector.InstanceId != Guid.Empty)
            {
                currentCredentials = mktConnectorManager.GetConnectorCredentials(connector.Id.ToString(), connector.InstanceId.ToString());
            }

            // Built on every call but added only when the list is empty, so on postback these new
            // items are discarded.
            var itm1New = new ListItem { Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/liCreateNewEntity"), Value = "false" };
            var itm2Update = new ListItem { Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/liUpdateExistingEntity"), Value = "true" };

            // Items must be added before SelectedValue is assigned below, since setting a value
            // that is not in the list throws. "false" means create a new entity and "true" means
            // update an existing one. On postback, view state has already restored them.
            if (uxUpdateEntity.Items.Count == 0)
            {
                uxUpdateEntity.Items.AddRange(new[] { itm1New, itm2Update });
            }

            // Null means no stored credentials, and only the caption is set, to the new-connector
            // text.
            if (currentCredentials != null)
            {
                // On postback, a text box is refilled from storage only when it is empty or
                // already equals the stored value. For example, if the stored Username is "a@x"
                // and the user typed "b@y" before a failed save, the box keeps "b@y". If the user
                // cleared the box, it gets "a@x" back.
                if (IsPostBack)
                {
                    // The name is compared with connector.Name, not with the ConnectorName inside
                    // the stored credentials.
                    if (String.IsNullOrEmpty(uxConnectorName.Text) || uxConnectorName.Text == connector.Name)
                    {
                        uxConnectorName.Text = connector.Name;
                    }
                    if (String.IsNullOrEmpty(uxEmail.Text) || uxEmail.Text == currentCredentials.CredentialFields["Username"].ToString())
                    {
                        uxEmail.Text = currentCredentials.CredentialFields["Username"].ToString();
                    }
                    if (String.IsNullOrEmpty(uxPassword.Text) || uxPassword.Text == currentCredentials.CredentialFields["Password"].ToString())
                    {
                        uxPassword.Text = currentCredentials.CredentialFields["Password"].ToString();
                    }
                    if (String.IsNullOrEmpty(uxUserKey.Text) || uxUserKey.Text == currentCredentials.CredentialFields["Token"].ToString())
                    {
                        uxUserKey.Text = currentCredentials.CredentialFields["Token"].ToString();
                    }
                    // ContainsKey is checked first, and && short-circuits before the indexer is
                    // reached, so a missing key leaves the box as posted.
                    if (currentCredentials.CredentialFields.ContainsKey("ConsumerKey") && (String.IsNullOrEmpty(uxConsumerKey.Text) || uxConsumerKey.Text == currentCredentials.CredentialFields["ConsumerKey"].ToString()))
                    {
                        uxConsumerKey.Text = currentCredentials.CredentialFields["ConsumerKey"].ToString();
                    }
                    if (currentCredentials.CredentialFields.ContainsKey("ConsumerSecret") && (String.IsNullOrEmpty(uxConsumerSecret.Text) || uxConsumerSecret.Text == currentCredentials.CredentialFields["ConsumerSecret"].ToString()))
                    {
                        uxConsumerSecret.Text = currentCredentials.CredentialFields["ConsumerSecret"].ToString();
                    }
                    // Unlike the text boxes, these three controls are assigned only when they
                    // already equal the stored value, so the posted state stands either way.
                    if (currentCredentials.CredentialFields.ContainsKey("EnableAsyncMode") && uxAsyncMode.Checked == Convert.ToBoolean(currentCredentials.CredentialFields["EnableAsyncMode"]))
                    {
                        uxAsyncMode.Checked = Convert.ToBoolean(currentCredentials.CredentialFields["EnableAsyncMode"]);
                    }
                    // Here the stored text is compared as it is, without the lowering done on
                    // first load.
                    if (uxAccountType.SelectedValue == currentCredentials.CredentialFields["IsSandbox"].ToString())
                    {
                        uxAccountType.SelectedValue = currentCredentials.CredentialFields["IsSandbox"].ToString();
                    }
                    if (uxUpdateEntity.SelectedValue == currentCredentials.CredentialFields["UpdateEntity"].ToString())
                    {
                        uxUpdateEntity.SelectedValue = currentCredentials.CredentialFields["UpdateEntity"].ToString();
                    }
                    // The caption follows the posted name when there is one and falls back to the
                    // connector's name otherwise.
                    if (!String.IsNullOrEmpty(uxConnectorName.Text))
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/controldescription") + " " + uxConnectorName.Text;
                    }
                    else
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/controldescription") + " " + connector.Name;
                    }
                }
                else
                {
                    // First load copies every field from storage. The name box uses the name saved
                    // in the credentials, while the caption below uses connector.Name.
                    uxConnectorName.Text = currentCredentials.ConnectorName;
                    uxEmail.Text = currentCredentials.CredentialFields["Username"].ToString();
                    uxPassword.Text = currentCredentials.CredentialFields["Password"].ToString();
                    uxUserKey.Text = currentCredentials.CredentialFields["Token"].ToString();
                    // These three keys are read with ContainsKey, here and on postback, so stored
                    // credentials without them give an empty box or an unchecked box. The other
                    // keys are indexed directly and throw KeyNotFoundException when absent.
                    uxConsumerKey.Text = currentCredentials.CredentialFields.ContainsKey("ConsumerKey") ? currentCredentials.CredentialFields["ConsumerKey"].ToString() : string.Empty;
                    uxConsumerSecret.Text = currentCredentials.CredentialFields.ContainsKey("ConsumerSecret") ? currentCredentials.CredentialFields["ConsumerSecret"].ToString() : string.Empty;
                    uxAsyncMode.Checked = currentCredentials.CredentialFields.ContainsKey("EnableAsyncMode") ? Convert.ToBoolean(currentCredentials.CredentialFields["EnableAsyncMode"]) : false;
                    // The stored value must match a dropdown item value, so a flag stored as a bool
                    // (True) is lowered to the item's "true".
                    uxAccountType.SelectedValue = currentCredentials.CredentialFields["IsSandbox"].ToString().ToLower();
                    uxUpdateEntity.SelectedValue = currentCredentials.CredentialFields["UpdateEntity"].ToString().ToLower();
                    controlDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/controldescription") + " " + connector.Name;
                }
            }
            else
            {
                // Shown when no credentials were loaded or built in this request.
                controlDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/controldescription") + " " + "New Connector" ;
            }

            // Labels and buttons are localized on every request after the data is set, whichever
            // branch ran above. An exception earlier in SetData skips them.
            lblEmail.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblEmail"); ;
            lblPassword.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblPassword");
            lblUserKey.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblUserKey");
            lblConsumerKey.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblConsumerKey");
            lblConsumerSecret.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblConsumerSecret");
            lblAsyncMode.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblAsyncMode");
            lblAccountType.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblAccountType");
            lblUpdateEntity.Text = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/lblUpdateEntity");
            // uxSave, uxRemove and uxEdit are inherited button controls shared by the connector
            // admin forms.
            uxSave.Text = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/savebutton");
            uxRemove.Text = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/removebutton");
            uxEdit.Text = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/editbutton");
            restConfigDescription.InnerText = LocalizationService.Current.GetString("/EPiServer/salesforce/admin/restConfigDescription");
        }

        /// <summary>
        /// Custom validation to the base, to include the connector specific fields
        /// </summary>
        /// <returns></returns>
        private bool HasValidFields()
        {
            // Starts true, and each failed check sets it false. All checks run, so every empty
            // field is marked in a single pass.
            bool validFields = true;
            string requiredText = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/required");
            // The marker text is "* " followed by the localized required text.
            string requiredErrorMessage = String.Format("* {0}", requiredText);

            // Markers are reset to a bare "*" each time, so errors from an earlier click do not
            // linger.
            uxConnectorNameRequired.Text = "*";
            uxEmailRequired.Text = "*";
            uxPasswordRequired.Text = "*";
            uxUserKeyRequired.Text = "*";

            // Trim makes a value made only of whitespace count as empty. For example, a name of "
            // " and an empty password both get the required marker, and the method returns false.
            if (String.IsNullOrEmpty(uxConnectorName.Text.Trim()))
            {
                uxConnectorNameRequired.Text = requiredErrorMessage;
                validFields = false;
            }

            if (String.IsNullOrEmpty(uxEmail.Text.Trim()))
            {
                uxEmailRequired.Text = requiredErrorMessage;
                validFields = false;
            }

            if (String.IsNullOrEmpty(uxPassword.Text.Trim()))
            {
                uxPasswordRequired.Text = requiredErrorMessage;
                validFields = false;
            }

            if (String.IsNullOrEmpty(uxUserKey.Text.Trim()))
            {
                uxUserKeyRequired.Text = requiredErrorMessage;
                validFields = false;
            }

            string validationMessage = null;

            // validFields is passed by ref, so the base name check can change the result. When the
            // check returns false, its message replaces the name marker set above, even a required
            // marker.
            if (!IsConnectorNameValid(uxConnectorName.Text, ref validFields, ref validationMessage))
            {
                uxConnectorNameRequired.Text = validationMessage;
            }

            return validFields;
        }
    }

    /// <summary>
    /// Registers the page in the admin configuration menu. The URL is resolved from the module
    /// folder, and LanguagePath is the localization root for the plug-in.
    /// </summary>
    [GuiPlugIn(
            Area = PlugInArea.AdminConfigMenu,
            DisplayName = "Salesforce Connector",
            UrlFromModuleFolder = "Views/Admin/Settings.aspx",
            LanguagePath = "/episerver/salesforce/admin"
    )]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class Settings : MarketingConnectorWebFormBase<SettingsControl, SalesforceConnector>
    {
    }
}
