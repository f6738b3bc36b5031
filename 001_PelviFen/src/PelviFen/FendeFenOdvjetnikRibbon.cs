#pragma warning disable 1591

namespace PelviFen
{
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Outlook;
    using System;
    using SydaVik;
    using System.IO;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// This class makes it possible to interact with Ribbon
    /// when using visual studio tools for office.
    /// 
    /// Note that this class can be used with or without Microsoft Office Fluent Ribbon Editor.
    /// To create clickable button download Microsoft Office Fluent Ribbon Editor.
    /// http://www.microsoft.com/en-ca/download/details.aspx?id=34761
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class FendeFenOdvjetnikRibbon : IRibbonExtensibility
    {
        // information to enable encryption/decryption by the addin
        private const string pk = "MFwwDQYJ";
        private const string sk = "MIIBUwIB";

        // CONNECTION INFORMATION SET FROM THE REGISTRY
        internal string _odoo_token = "";
        internal string _odoo_db = "";
        internal string _odoo_url = "";
        internal string _odoo_user = "";
        internal bool _email_archiving_flag = false;
        internal bool _email_archive_pdf = false;
        internal string onedrive_refresh_token = null;
        internal string onedrive_access_token = null;

        private IRibbonUI ribbon;

        /// <summary>
        /// Shows the project selector
        /// </summary>
        /// <param name="control"></param>
        public void OnTrackingClick(IRibbonControl control)
        {
            InitializeOdooOneDriveConnection();
            frmOdvjetnikProjectSelector project_selector = new frmOdvjetnikProjectSelector(this);
            project_selector.Show();
        }

        /// <summary>
        /// Loads the configuration and the OneDrive tokens needed before the project selector and
        /// the upload run.
        /// </summary>
        private void InitializeOdooOneDriveConnection()
        {
            // the active OD access token needs to be obtained
            if ( string.IsNullOrEmpty(onedrive_access_token) )
            {
                this.LoadConfiguration();
                // The refresh token comes from the business system, so the connection settings
                // must be loaded first.
                onedrive_refresh_token = BelviRix.BelviRix.GetRefreshTokenFromOdoo(_odoo_db, _odoo_url, _odoo_user, _odoo_token);
                onedrive_access_token = BelviRix.BelviRix.GetAccessTokenByRefreshToken(onedrive_refresh_token);
            }
        }

        /// <summary>
        /// Saves the selected or open email under C:\FendeFen\Emails, optionally as PDF and tagged
        /// archived, then uploads it into the "Emails" folder of the project's linked cloud folder.
        /// Every failure is reported in a message box rather than thrown.
        /// </summary>
        internal void TrackEmailToProject(string ProjectID)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
                Inspector inspector = outlook.ActiveInspector();
                MailItem mailItem = null;

                // The explorer selection takes precedence over an open inspector; Selection is
                // 1-based in Outlook, so [1] is the first selected item. With nothing selected, or
                // no mail selected, the mail open in the inspector is tracked.
                if (outlook.ActiveExplorer().Selection.Count > 0 && outlook.ActiveExplorer().Selection[1] is MailItem)
                {
                    mailItem = outlook.ActiveExplorer().Selection[1] as MailItem;
                }
                else if (inspector != null && inspector.CurrentItem is MailItem)
                {
                    mailItem = inspector.CurrentItem as MailItem;
                }

                if (!System.IO.Directory.Exists("C:\\FendeFen\\Emails"))
                {
                    System.IO.Directory.CreateDirectory("C:\\FendeFen\\Emails");
                }

                // The file name is built from mailItem before the null check below, so when
                // neither the selection nor the inspector holds a MailItem this line throws and
                // the catch shows the message instead.
                string submitted = mailItem.SentOn.ToString("yyyy-MM-dd HH-mm-ss");
                // SentOn is formatted with dashes instead of colons, for example "2023-05-04
                // 14-30-00", and any character Windows forbids in a file name is replaced by '_',
                // so subjects like "RE: a/b" still give a valid path.
                string saveName = RemoveInvalidFileNameCharacters(submitted + " - " + mailItem.SenderName + " - " + mailItem.Subject);
                string asPDF = System.IO.Path.Combine("C:\\FendeFen\\Emails", saveName + ".pdf");
                string asMSG = System.IO.Path.Combine("C:\\FendeFen\\Emails", saveName + ".msg");

                if (mailItem != null)
                {
                    // Save as MSG is always made
                    mailItem.SaveAs(asMSG, OlSaveAsType.olMSG);

                    // the SaveAs method has been exhausted to find a solution for translating email into a PDF, but the process doesn't work great with attachments
                    if (_email_archive_pdf == true)
                    {
                        // convert email to PDF and ultimately save it as well
                        // The Word editor is used through late binding so SaveAs2 can write a PDF
                        // of the message body as shown in the inspector.
                        dynamic editor = mailItem.GetInspector.WordEditor;
                        editor.SaveAs2(asPDF, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                    }
                    if (_email_archiving_flag == true)
                    {
                        // Setting Categories replaces any existing categories with the single
                        // value "archived"; Save persists it on the item.
                        mailItem.Categories = "archived";
                        mailItem.Save();
                    }
                }

                // obtain the OD destination, with a fresh access token: the one kept from an
                // earlier tracking expires in a long Outlook session
                onedrive_access_token = null;
                this.InitializeOdooOneDriveConnection();

                string destination_folder_id = "";
                string command = "\"project.project\",\"search_read\",[[\"id\",\"=\",\"search_pattern\"]], [\"fendefen_onedrive_folder_id\"] ]}}";

                // obtain the OneDrive folder ID in which to store the emails
                command = command.Replace("search_pattern", (ProjectID ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""));
                // The query returns a list; only the first record is read, so an unknown project
                // ID fails here with an index error, which the catch below turns into the error
                // dialog after the local files are already saved.
                string onedrive_project_folder_id = ExecuteCommand(command)[0]["fendefen_onedrive_folder_id"].ToString();

                // get the drive ID that will be used
                string drive_id = "";
                if ( GetIrParam("fendefen.onedrive.use_sharepoint").ToLower().Trim() == "true" )
                {
                    // the sharepoint site drive ID should be used
                    drive_id = GetIrParam("fendefen.onedrive.sharepoint_drive_id");
                }
                else
                {
                    // Without SharePoint, the drive ID is taken from the folder ID as the text
                    // before the first '!'. An ID with no '!' yields the whole ID as the drive ID.
                    drive_id = onedrive_project_folder_id.Split('!')[0];
                }
                
                // check if the project folder has the Email sub folder
                dynamic email_folder_results = BelviRix.BelviRix.CreateOneDriveFolder(onedrive_access_token, drive_id, onedrive_project_folder_id, "Emails");
                destination_folder_id = email_folder_results["id"].ToString();

                // save the MSG in the OneDrive
                BelviRix.BelviRix.UploadFile(onedrive_access_token, drive_id, destination_folder_id, asMSG, saveName + ".msg");
                // This uses the flag as it is now; LoadConfiguration above re-reads it, but the
                // PDF was written only if the flag was already true when the save ran.
                if ( _email_archive_pdf == true )
                {
                    BelviRix.BelviRix.UploadFile(onedrive_access_token, drive_id, destination_folder_id, asPDF, saveName + ".pdf");
                }

                System.Windows.Forms.MessageBox.Show("Success!", "E-mail Tracking", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "An Error has occured", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Read an Odoo Integration Server parameter 
        /// </summary>
        /// <param name="ir_param_name"></param>
        /// <returns></returns>
        private string GetIrParam(string ir_param_name)
        {
            return BelviRix.BelviRix.GetIrConfigParam(_odoo_db, _odoo_url, _odoo_user, _odoo_token, ir_param_name);
        }

        private static string RemoveInvalidFileNameCharacters(string filename)
        {
            string cleanFileName = filename;
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                cleanFileName = cleanFileName.Replace(invalidChar, '_');
            }

            return cleanFileName;
        }

        private string CreateEmailSaveName(MailItem mailItem)
        {
            return "";
        }

        internal void LoadConfiguration()
        {
            // for convenience purposes the Odoo token is stored in the registry encrypted. 
            // The registry values are then read and decrypted upon use on a need to use basis
            if ( this._odoo_token == "")
            {
                _odoo_token = FendeFenSecretStore.ReadSecret(FendeFenLocalRegistry.Key_Odoo_Token, (s) => { return BelviRix.BelviRix.Decrypt(s, pk, sk); });
            }

            if (this._odoo_user == "")
            {
                _odoo_user = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_User, "");
            }

            if (this._odoo_db == "")
            {
                _odoo_db = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_Database, "");
            }

            if (this._odoo_url == "")
            {
                _odoo_url = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_URL, "");
            }

            // Convert.ToBoolean accepts only "true" or "false" in any case; any other registry
            // text throws a FormatException.
            this._email_archiving_flag = Convert.ToBoolean(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Email_Archiving_Flag, "false"));
            this._email_archive_pdf = Convert.ToBoolean(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Email_Archive_PDF, "false"));
        }

        public void OnConfigureClick(IRibbonControl control)
        {
            frmOdvjetnikPluginConfiguration pluginConfigForm = new frmOdvjetnikPluginConfiguration();

            // pass the ribbon reference to the configuration form
            pluginConfigForm.Ribbon = this;
            pluginConfigForm.ShowDialog();
        }

        public void OnEnableDisableAutomaticProcessingClick(IRibbonControl control)
        {
            // The stored flag is inverted on each click; a missing value counts as false, so the
            // first click enables it.
            bool addin_enabled_flag = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Addin_Enabled, false);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Addin_Enabled, !addin_enabled_flag);
        }



        #region IRibbonExtensibility Members

        public FendeFenOdvjetnikRibbon()
        {
        }

        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("PelviFen.FendeFenOdvjetnikRibbon.xml");
        }

        #endregion

        #region Ribbon Callbacks
        //Create callback methods here. For more information about adding callback methods, visit http://go.microsoft.com/fwlink/?LinkID=271226

        public void Ribbon_Load(IRibbonUI ribbon)
        {
            this.ribbon = ribbon;
        }

        #endregion

        #region Helpers

        private static string GetResourceText(string resourceName)
        {

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                // Resource names are compared ignoring case. When no name matches, null is
                // returned.
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// GetImage
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns>IPictureDisp</returns>
        public stdole.IPictureDisp GetImage(string imageName)
        {
            // A name that is not a Bitmap resource reaches the converter as null.
            return AxHostConverter.ImageToPictureDisp(Properties.Resources.ResourceManager.GetObject(imageName) as System.Drawing.Bitmap);
        }

        /// <summary>
        /// Obtain the project search command from the Odoo server
        /// </summary>
        /// <returns></returns>
        internal string GetProjectSearchCommand()
        {
            return BelviRix.BelviRix.GetProjectSearchCommand(_odoo_db, _odoo_url, _odoo_user, _odoo_token);
        }

        /// <summary>
        /// Test a connection to an Odoo server before attempting an actual operation
        /// Utilized the software plugin's configuration information
        /// </summary>
        /// <returns></returns>
        internal bool TestConnectionToServer()
        {
            return BelviRix.BelviRix.TestConnectionToServer(_odoo_db, _odoo_url, _odoo_user, _odoo_token);
        }

        /// <summary>
        /// Execute an Odoo command supported by the Odoo External API
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal JToken ExecuteCommand(string command)
        {
            return BelviRix.BelviRix.ExecuteCommand(_odoo_db, _odoo_url, _odoo_user, _odoo_token, command, "execute");
        }
        #endregion
    }

    #pragma warning restore 1591
}
