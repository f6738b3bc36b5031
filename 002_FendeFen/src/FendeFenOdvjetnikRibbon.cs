/*
 * Wires Word ribbon buttons to handlers that insert merge fields and conditional template blocks,
 * download and re-upload templates, send the active document for signature, place signature images
 * and toggle an AI task pane. Several handlers call LoadConfiguration first. It fills connection
 * fields and signature settings from the registry and a secret store only where they are still
 * empty, so values already held by the instance survive across clicks. Two dictionaries keyed by
 * document name link each template opened through OnOpenTemplate to its model and id, which the
 * two GetCurrentDocumentTemplate methods read back for the active document. A nested helper turns
 * resource bitmaps into COM pictures for ribbon images, and RedactionMapEntry holds one record
 * with a parsed UTC timestamp.
 */
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Reflection;
using System.IO;
using SydaVik;
using System.Collections.Generic;

namespace FendeFen
{
    /// <summary>
    /// COM visibility lets Office call the IRibbonExtensibility members and the public callbacks
    /// named in the ribbon XML through COM.
    /// </summary>
    [ComVisible(true)]
    public class FendeFenOdvjetnikRibbon : Microsoft.Office.Core.IRibbonExtensibility
    {
        /// <summary>
        /// Both constants are passed to BelviRix.BelviRix.Decrypt when LoadConfiguration reads the
        /// stored token from the secret store.
        /// </summary>
        private const string pk = "<public-key>";
        private const string sk = "<private-key>";

        /// <summary>
        /// Read once when the type initializes; a fixed default is used only when the environment
        /// variable is unset. OnExecuteSign passes this value to SendDocumentForSignature.
        /// </summary>
        internal static readonly string DOCUMENT_CREATOR_URL = System.Environment.GetEnvironmentVariable("DOCUMENT_CREATOR_URL") ?? "https://creator.example";

        /// <summary>
        /// An empty string marks a connection value as not yet loaded; LoadConfiguration reads it
        /// only while it is still "". These four values are passed to every BelviRix template
        /// download and upload.
        /// </summary>
        internal string _odoo_token = "";
        internal string _odoo_db = "";
        internal string _odoo_url = "";
        internal string _odoo_user = "";

        /// <summary>
        /// Created on demand by OnOpenTemplate and OnExecuteSign before anything is written into
        /// it. Downloaded templates, unsaved documents being re-uploaded and signature copies all
        /// land here.
        /// </summary>
        internal string temp_templates_folder = @"c:\FendeFen\Templates";

        /// <summary>
        /// Signature settings: OnExecuteSign prefills its form from the language and disclaimers.
        /// The date format and email texts go straight to SendDocumentForSignature without passing
        /// through the form.
        /// </summary>
        internal string _Signature_Language = "";
        internal string _Signature_DateTime_Format = "";
        /// <summary>
        /// Unlike the string settings, this flag is read from the registry again on every
        /// LoadConfiguration call.
        /// </summary>
        internal bool _Signature_InsertDateTime_Flag = false;
        internal string _Signature_RequestEmail_Subject = "";
        internal string _Signature_RequestEmail_Text = "";
        internal string _Signature_RequestEmail_Html = "";
        internal string _Signature_ConfirmEmail_Subject = "";
        internal string _Signature_ConfirmEmail_Text = "";
        internal string _Signature_ConfirmEmail_Html = "";
        internal string _Signature_Disclaimer1 = "";
        internal string _Signature_Disclaimer2 = "";
        internal string _Signature_Disclaimer3 = "";

        internal string onedrive_refresh_token;
        internal string onedrive_access_token;
        /// <summary>
        /// Keys are the Word document Name, not its full path, so two open documents with the same
        /// name share one entry.
        /// </summary>
        private Dictionary<string, string> document_template_selected_model_dict = new Dictionary<string, string>();
        private Dictionary<string, string> document_template_selected_id_dict = new Dictionary<string, string>();

        #region IRibbonExtensibility Members

        /// <summary>
        /// Set by Ribbon_Load when Office hands over the ribbon object.
        /// </summary>
        private IRibbonUI ribbon;
        /// <summary>
        /// Created lazily and then reused by three handlers, so the form and its selections persist
        /// between dialogs.
        /// </summary>
        private frmFieldSelector _frmFieldSelector;
        private frmOpenTemplate _frmOpenTemplate;
        /// <summary>
        /// Non-null exactly while the AI pane added by OnExecuteAskAI exists; OnExecuteAskAI uses
        /// this to toggle the pane.
        /// </summary>
        private CustomTaskPane myTaskPane;
        public FendeFenOdvjetnikRibbon()
        {
        }

        /// <summary>
        /// Fills each empty field from storage and leaves fields that already hold a value alone,
        /// so repeated calls only hit the registry for values that are still missing.
        /// </summary>
        internal void LoadConfiguration()
        {
            if (_odoo_token == "")
            {
                // The secret store returns the raw stored value to this callback, which decrypts
                // it with the class key pair before the result becomes the token.
                _odoo_token = SydaVik.FendeFenSecretStore.ReadSecret(SydaVik.FendeFenLocalRegistry.Key_Odoo_Token, (s) =>
                {
                    return BelviRix.BelviRix.Decrypt(s, FendeFenOdvjetnikRibbon.pk, FendeFenOdvjetnikRibbon.sk);
                });
            }
            if (_odoo_user == "")
            {
                _odoo_user = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_User);
            }
            if (_odoo_db == "")
            {
                _odoo_db = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_Database);
            }
            if (_odoo_url == "")
            {
                _odoo_url = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_URL);
            }

            if (_Signature_Language == "")
            {
                _Signature_Language = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_Language);
            }
            if (_Signature_Disclaimer1 == "")
            {
                _Signature_Disclaimer1 = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_Disclaimer1);
            }
            if (_Signature_Disclaimer2 == "")
            {
                _Signature_Disclaimer2 = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_Disclaimer2);
            }
            if (_Signature_Disclaimer3 == "")
            {
                _Signature_Disclaimer3 = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_Disclaimer3);
            }
            // Convert.ToBoolean accepts "True" or "False" in any letter case and throws
            // FormatException for any other text; "false" is passed as the second argument of the
            // registry read.
            _Signature_InsertDateTime_Flag = Convert.ToBoolean(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_InsertDateTime_Flag, "false"));
            if (_Signature_DateTime_Format == "")
            {
                _Signature_DateTime_Format = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_DateTime_Format);
            }
            if (_Signature_RequestEmail_Subject == "")
            {
                _Signature_RequestEmail_Subject = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_RequestEmail_Subject);
            }
            if (_Signature_RequestEmail_Text == "")
            {
                _Signature_RequestEmail_Text = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_RequestEmail_Text);
            }
            if (_Signature_RequestEmail_Html == "")
            {
                _Signature_RequestEmail_Html = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_RequestEmail_Html);
            }
            if (_Signature_ConfirmEmail_Subject == "")
            {
                _Signature_ConfirmEmail_Subject = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Subject);
            }
            if (_Signature_ConfirmEmail_Text == "")
            {
                _Signature_ConfirmEmail_Text = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Text);
            }
            if (_Signature_ConfirmEmail_Html == "")
            {
                _Signature_ConfirmEmail_Html = FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Html);
            }

            if (_odoo_user == "")
            {
                FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_User, _odoo_user);
            }
            if (_odoo_db == "")
            {
                FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_Database, _odoo_db);
            }
            if (_odoo_url == "")
            {
                FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_URL, _odoo_url);
            }
        }

        /// <summary>
        /// Ribbon image callback: the resource is looked up by name, and anything that is not a
        /// Bitmap becomes null through the as cast before conversion.
        /// </summary>
        public stdole.IPictureDisp GetImage(string imageName)
        {
            return AxHostConverter.ImageToPictureDisp(Properties.Resources.ResourceManager.GetObject(imageName) as Bitmap);
        }
        /// <summary>
        /// Returns the same embedded ribbon XML whatever ribbonID is requested; GetResourceText
        /// yields null when the resource is missing.
        /// </summary>
        public String GetCustomUI(String ribbonID)
        {
            return GetResourceText("FendeFen.FendeFenOdvjetnikRibbon.xml");
        }

        /// <summary>
        /// Returns "" when no document is open or when the active document was never opened through
        /// OnOpenTemplate. The Count check runs first because ActiveDocument raises an error when
        /// no document is open.
        /// </summary>
        public string GetCurrentDocumentTemplateModel()
        {
            string model = "";
            if (Globals.ThisAddIn.Application.Documents.Count > 0 && document_template_selected_model_dict.ContainsKey(Globals.ThisAddIn.Application.ActiveDocument.Name))
            {
                model = document_template_selected_model_dict[Globals.ThisAddIn.Application.ActiveDocument.Name];
            }
            return model;
        }

        /// <summary>
        /// Same lookup as GetCurrentDocumentTemplateModel, but against the id dictionary.
        /// </summary>
        public string GetCurrentDocumentTemplateId()
        {
            string id = "";
            if (Globals.ThisAddIn.Application.Documents.Count > 0 && document_template_selected_id_dict.ContainsKey(Globals.ThisAddIn.Application.ActiveDocument.Name))
            {
                id = document_template_selected_id_dict[Globals.ThisAddIn.Application.ActiveDocument.Name];
            }
            return id;
        }

        /// <summary>
        /// Shows the field selector in insert mode and, on OK, adds a mail-merge field at the
        /// selection. The field name carries an optional formatting suffix chosen in the form.
        /// </summary>
        public void OnGetFieldsClick(Microsoft.Office.Core.IRibbonControl control)
        {
            LoadConfiguration();
            if (_frmFieldSelector == null)
            {
                _frmFieldSelector = new frmFieldSelector(this);
            }
            _frmFieldSelector.ShowInsert();
            if (_frmFieldSelector.ShowDialog() == DialogResult.OK)
            {
                if (!String.IsNullOrEmpty(_frmFieldSelector.SelectedTechnicalFieldName))
                {
                    Microsoft.Office.Interop.Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
                    String format_end = "";
                    String format_display = "";
                    // Maps the formatting choice to a suffix on the field code and to a label for
                    // the visible text. For example, "UPPERCASE" gives "|upper" and " UPPERCASE",
                    // and any choice starting with "Date Formal" gives "|date_formal" with the
                    // fixed label " Date Formal". An unrecognised choice still sets the label but
                    // adds no suffix.
                    if (_frmFieldSelector.comboBoxFormatting.SelectedItem != null && !String.IsNullOrEmpty(_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString()))
                    {
                        format_display = " " + _frmFieldSelector.comboBoxFormatting.SelectedItem.ToString();
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString() == "UPPERCASE")
                        {
                            format_end = "|upper";
                        }
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString() == "lowercase")
                        {
                            format_end = "|lower";
                        }
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString() == "Title Case")
                        {
                            format_end = "|title";
                        }
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString() == "Cardinal")
                        {
                            format_end = "|cardinal";
                        }
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString() == "Ordinal")
                        {
                            format_end = "|ordinal";
                        }
                        if (_frmFieldSelector.comboBoxFormatting.SelectedItem.ToString().StartsWith("Date Formal"))
                        {
                            format_end = "|date_formal";
                            format_display = " Date Formal";
                        }
                    }
                    // The field code is the technical name plus suffix, for example
                    // "partner_id|upper".
                    Microsoft.Office.Interop.Word.MailMergeField field = doc.MailMerge.Fields.Add(Globals.ThisAddIn.Application.Selection.Range, _frmFieldSelector.SelectedTechnicalFieldName + format_end);
                    // Only when the name plus suffix is at most 40 characters does the code select
                    // the field, step one character left and then right, delete that many
                    // characters and type the display title with the label. For example,
                    // "name|upper" has 10 characters, so 10 are deleted and "Name UPPERCASE" is
                    // typed. Longer codes keep Word's default field text.
                    if ((_frmFieldSelector.SelectedTechnicalFieldName + format_end).Length <= 40)
                    {
                        field.Select();
                        Globals.ThisAddIn.Application.Selection.MoveLeft(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, 1);
                        Globals.ThisAddIn.Application.Selection.MoveRight(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, 1);
                        Globals.ThisAddIn.Application.Selection.Delete(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, (_frmFieldSelector.SelectedTechnicalFieldName + format_end).Length);
                        Globals.ThisAddIn.Application.Selection.TypeText(_frmFieldSelector.SelectedTechnicalFieldDisplayTitle + format_display);
                    }
                }
            }
        }
        /// <summary>
        /// Wraps the current selection in if/endif template tags that compare the chosen field with
        /// the chosen value.
        /// </summary>
        public void OnOptionalBlockClick(Microsoft.Office.Core.IRibbonControl control)
        {
            LoadConfiguration();
            if (_frmFieldSelector == null)
            {
                _frmFieldSelector = new frmFieldSelector(this);
            }
            _frmFieldSelector.ShowOptional();
            if (_frmFieldSelector.ShowDialog() == DialogResult.OK)
            {
                if (!String.IsNullOrEmpty(_frmFieldSelector.SelectedTechnicalFieldName))
                {
                    // Each '#' in the field name becomes "___", so "partner#type" is written as
                    // "partner___type" inside the tag.
                    string fieldName = _frmFieldSelector.SelectedTechnicalFieldName.Replace("#", "___");
                    Globals.ThisAddIn.Application.Selection.InsertBefore("{% if " + fieldName + " == \"" + _frmFieldSelector.SelectedTechnicalFieldValue + "\" %}");
                    Globals.ThisAddIn.Application.Selection.InsertAfter("{% endif %}");
                }
            }
        }
        /// <summary>
        /// OK from the dialog downloads the chosen template version and opens it. Yes saves the
        /// active document, closes it and uploads it as the template selected in the dialog.
        /// </summary>
        public void OnOpenTemplate(Microsoft.Office.Core.IRibbonControl control)
        {
            LoadConfiguration();
            if (_frmOpenTemplate == null)
            {
                _frmOpenTemplate = new frmOpenTemplate(this);
            }
            DialogResult dr = _frmOpenTemplate.ShowDialog();
            if (dr == DialogResult.OK)
            {
                // will open template in editor
                if (!Directory.Exists(temp_templates_folder))
                {
                    Directory.CreateDirectory(temp_templates_folder);
                }
                // Downloads the selected version into the temp folder and returns the local file
                // path; the document is opened only if that file exists.
                string selected_template_file = BelviRix.BelviRix.DownloadTemplate(
                    _odoo_db, _odoo_url, _odoo_user, _odoo_token, "fendefen_dts.fendefen_dt_version", temp_templates_folder, _frmOpenTemplate.SelectedTemplateVersionId, "");
                if (File.Exists(selected_template_file))
                {
                    Globals.ThisAddIn.Application.Documents.Open(
                        selected_template_file,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing,
                        System.Type.Missing
                        );

                    // Remember the selected template (id and model) to be used for report generation
                    document_template_selected_model_dict[Globals.ThisAddIn.Application.ActiveDocument.Name] = _frmOpenTemplate.SelectedTemplateModel;
                    // Recorded after Open, when ActiveDocument is the newly opened template, so
                    // report generation can later find its model and id by document name.
                    document_template_selected_id_dict[Globals.ThisAddIn.Application.ActiveDocument.Name] = _frmOpenTemplate.SelectedTemplateId;
                }
            }
            // The re-upload branch drops the document's remembered model and id before saving,
            // because the document is closed below.
            if (dr == DialogResult.Yes)
            {
                // will re-upload current template
                if (!Directory.Exists(temp_templates_folder))
                {
                    Directory.CreateDirectory(temp_templates_folder);
                }
                string currentFullFileName = Globals.ThisAddIn.Application.ActiveDocument.FullName;
                document_template_selected_model_dict.Remove(Globals.ThisAddIn.Application.ActiveDocument.Name);
                document_template_selected_id_dict.Remove(Globals.ThisAddIn.Application.ActiveDocument.Name);
                String doc_path = Globals.ThisAddIn.Application.ActiveDocument.Path;
                // A document never saved has only a title for a name, so it is saved among the
                // templates, where the upload reads it.
                if (doc_path == "") currentFullFileName = temp_templates_folder + @"\" + currentFullFileName + ".docx";
                // Documents whose save format is neither the default nor the XML document format
                // are saved as default-format documents. A ".doc" name gains an "x", so "a.doc"
                // becomes "a.docx"; other names keep their extension.
                if (Globals.ThisAddIn.Application.ActiveDocument.SaveFormat != (int)WdSaveFormat.wdFormatDocumentDefault && Globals.ThisAddIn.Application.ActiveDocument.SaveFormat != (int)WdSaveFormat.wdFormatXMLDocument)
                {
                    if (currentFullFileName.ToLower().EndsWith(".doc"))
                    {
                        currentFullFileName = currentFullFileName + "x";
                    }
                    Globals.ThisAddIn.Application.ActiveDocument.SaveAs2(currentFullFileName, WdSaveFormat.wdFormatDocumentDefault);
                }
                else
                {
                    // Documents already in the right format are saved in place when they have a
                    // path, or saved for the first time to the temp-folder name built above.
                    if (doc_path != "")
                    {
                        Globals.ThisAddIn.Application.ActiveDocument.Save();
                    }
                    else
                    {
                        Globals.ThisAddIn.Application.ActiveDocument.SaveAs2(currentFullFileName);
                    }
                }
                // The document is closed and the file uploaded from disk under the id selected in
                // the open-template form; the message box shows only whether the upload returned
                // true.
                Globals.ThisAddIn.Application.ActiveDocument.Close();
                // Upload file
                bool uploaded = BelviRix.BelviRix.UploadTemplate(_odoo_db, _odoo_url, _odoo_user, _odoo_token,
                    "fendefen_dts.fendefen_dt_version", currentFullFileName, _frmOpenTemplate.SelectedTemplateId);
                MessageBox.Show(uploaded ? "Upload Successful" : "Upload Failed", "FendeFen Templates", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Sends the active document and a PDF of it for signature
        /// </summary>
        /// <param name="control"></param>
        public void OnExecuteSign(Microsoft.Office.Core.IRibbonControl control)
        {
            // Prefills the signature form from configuration, then on OK saves the document as
            // Word and PDF, closes it and sends both files with the receivers and texts.
            frmExecuteSign executeSignForm = new frmExecuteSign();
            LoadConfiguration();
            executeSignForm.checkBoxInsertSignatureDateTime.Checked = _Signature_InsertDateTime_Flag;
            executeSignForm.comboBoxSignatureLang.Text = _Signature_Language;
            executeSignForm.txtDisclaimer1.Text = _Signature_Disclaimer1;
            executeSignForm.txtDisclaimer2.Text = _Signature_Disclaimer2;
            executeSignForm.txtDisclaimer3.Text = _Signature_Disclaimer3;
            if (executeSignForm.ShowDialog() == DialogResult.OK)
            {
                String signature1_receiver_email = executeSignForm.textBoxSignature1Receiver.Text;
                String signature2_receiver_email = executeSignForm.textBoxSignature2Receiver.Text;
                String signature3_receiver_email = executeSignForm.textBoxSignature3Receiver.Text;
                String signature4_receiver_email = executeSignForm.textBoxSignature4Receiver.Text;
                String signature_sender_lang = executeSignForm.comboBoxSignatureLang.Text;

                string file_name = "";
                string pdf_file_name = "";
                {
                    if (!Directory.Exists(temp_templates_folder))
                    {
                        Directory.CreateDirectory(temp_templates_folder);
                    }
                    // The timestamp from DateTime.Now.ToString() depends on the current culture.
                    // Colons, spaces, dots and slashes are replaced with underscores so that the
                    // text can be part of a file name.
                    string temp_template_path = temp_templates_folder + @"\" + "Signature_Document_" + DateTime.Now.ToString().Replace(':', '_').Replace(' ', '_').Replace('.','_').Replace('/', '_');
                    // A saved document is written over its own file, with the PDF beside it under
                    // the same base name, so "C:\a\b.docx" gives "C:\a\b.pdf". An unsaved one gets
                    // a timestamped name in the temp folder.
                    if (Globals.ThisAddIn.Application.ActiveDocument.Path != "")
                    {
                        file_name = Globals.ThisAddIn.Application.ActiveDocument.FullName;
                        pdf_file_name = Path.ChangeExtension(Globals.ThisAddIn.Application.ActiveDocument.FullName, ".pdf");
                    }
                    else
                    {
                        file_name = temp_template_path + ".docx";
                        pdf_file_name = temp_template_path + ".pdf";
                    }
                }

                // The Word copy is saved before the PDF export, and the document is closed before
                // sending, so both files on disk reflect the same content.
                Globals.ThisAddIn.Application.ActiveDocument.SaveAs2(file_name);
                Globals.ThisAddIn.Application.ActiveDocument.SaveAs2(pdf_file_name, Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF);
                Globals.ThisAddIn.Application.ActiveDocument.Close();
                BelviRix.BelviRix.SendDocumentForSignature(FendeFenOdvjetnikRibbon.DOCUMENT_CREATOR_URL, file_name, pdf_file_name, signature_sender_lang,
                    executeSignForm.checkBoxInsertSignatureDateTime.Checked, _Signature_DateTime_Format,
                    signature1_receiver_email, signature2_receiver_email, signature3_receiver_email, signature4_receiver_email,
                    _Signature_RequestEmail_Subject, _Signature_RequestEmail_Text, _Signature_RequestEmail_Html,
                    _Signature_ConfirmEmail_Subject, _Signature_ConfirmEmail_Text, _Signature_ConfirmEmail_Html,
                    executeSignForm.txtDisclaimer1.Text, executeSignForm.txtDisclaimer2.Text, executeSignForm.txtDisclaimer3.Text);
            }
        }

        /// <summary>
        /// Converts file content of the file passed as parameter into base64 string.
        /// </summary>
        /// <param name="fullPathFileName">Full path of the file to be read.</param>
        /// <returns>File content converted into base64 string.</returns>
        private string ReadFileIntoBase64(string fullPathFileName)
        {
            // Reads the whole file into memory at once and throws if the file cannot be read.
            return Convert.ToBase64String(System.IO.File.ReadAllBytes(fullPathFileName));
        }

        /// <summary>
        /// Inserts a signature picture chosen in a dialog, then asks for a field and writes a tag
        /// into the picture's Title that IsSignatureEmbedded searches later.
        /// </summary>
        public void OnInsertSignature(Microsoft.Office.Core.IRibbonControl control)
        {
            frmSignature signatureForm = new frmSignature();
            if (signatureForm.ShowDialog() == DialogResult.OK)
            {
                string signatureToInsert = signatureForm.SelectedSignature;

                // Insert static Signature Images
                Assembly assembly = Assembly.GetExecutingAssembly();
                // CodeBase is a file URI, so it is turned into a local path to find the signature
                // PNGs in the assembly's folder, for example "signature2.png" for choice "2".
                Uri codeBaseUrl = new Uri(assembly.CodeBase);
                string codeBasePath = Path.GetDirectoryName(codeBaseUrl.LocalPath);
                // The picture is embedded in the document rather than linked, because LinkToFile
                // is false and SaveWithDocument is true.
                Microsoft.Office.Interop.Word.InlineShape inlineshape =
                    Globals.ThisAddIn.Application.ActiveDocument.InlineShapes.AddPicture(Path.Combine(codeBasePath, "signature" + signatureToInsert + ".png"), false, true, Type.Missing);

                LoadConfiguration();
                if (_frmFieldSelector == null)
                {
                    _frmFieldSelector = new frmFieldSelector(this);
                }
                _frmFieldSelector.ShowInsert();
                if (_frmFieldSelector.ShowDialog() == DialogResult.OK)
                {
                    if (!String.IsNullOrEmpty(_frmFieldSelector.SelectedTechnicalFieldName))
                    {
                        // The tag is "<field>|signature<n>", for example "partner_id|signature2".
                        // If the field dialog is cancelled, the picture stays without a tag.
                        inlineshape.Title = _frmFieldSelector.SelectedTechnicalFieldName + "|signature" + signatureToInsert;
                    }
                    else
                    {
                        // With no field chosen, the prefix "static" stands in for the field name
                        // and the signature number is kept.
                        inlineshape.Title = "static|signature" + signatureToInsert;
   
                    }
                }
            }
        }

        /// <summary>
        /// Ribbon onLoad callback; Office passes the ribbon object once when the ribbon is created.
        /// </summary>
        public void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
        }

        /// <summary>
        /// Toggles the AI pane: the first click creates and shows it, and the next click removes it
        /// and clears the reference so a later click builds a new one.
        /// </summary>
        public void OnExecuteAskAI(Microsoft.Office.Core.IRibbonControl control)
        {
            if (myTaskPane == null)
            {
                ucAskGPT ucAskGPTInstance = new ucAskGPT();
                myTaskPane = Globals.ThisAddIn.CustomTaskPanes.Add(ucAskGPTInstance, "FendeFen Work with AI");
                myTaskPane.Visible = true;

                // A missing or non-numeric width falls back to 500, and any width is raised to at
                // least 360. For example, "200" gives 360 and "abc" gives 500.
                if (!Int32.TryParse(
                    SydaVik.FendeFenLocalRegistry.ReadFromRegistry("Addin_Panel_Width"),
                    out int panelWidth))
                {
                    panelWidth = 500;
                }
                myTaskPane.Width = Math.Max(360, panelWidth);

                // The control gets this ribbon after the pane is shown, so it can reach the
                // instance's configuration.
                ucAskGPTInstance.Ribbon = this;
            }
            else
            {
                Globals.ThisAddIn.CustomTaskPanes.Remove(myTaskPane);
                myTaskPane = null;
            }
        }

        /// <summary>
        /// Passes this ribbon to FendeFenUpdateCheck.Manually for a user-started update check.
        /// </summary>
        public void OnCheckUpdates(Microsoft.Office.Core.IRibbonControl control)
        {
            FendeFenUpdateCheck.Manually(this);        
        }

        /// <summary>
        /// A new configuration form is built on each click and given this ribbon before it is shown
        /// modally.
        /// </summary>
        public void OnConfigureClick(Microsoft.Office.Core.IRibbonControl control)
        {
            frmOdvjetnikPluginConfiguration pluginConfigForm = new frmOdvjetnikPluginConfiguration();
            pluginConfigForm.Ribbon = this;
            pluginConfigForm.ShowDialog();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Subclasses AxHost only to reach its protected static picture-conversion methods. The
        /// private constructor means no instance is ever created.
        /// </summary>
        internal class AxHostConverter : System.Windows.Forms.AxHost
        {
            private AxHostConverter() : base("")
            {
            }
            public static stdole.IPictureDisp ImageToPictureDisp(System.Drawing.Image image)
            {
                return (stdole.IPictureDisp)System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
            }
            public static System.Drawing.Image PictureDispToImage(stdole.IPictureDisp pictureDisp)
            {
                return System.Windows.Forms.AxHost.GetPictureFromIPicture(pictureDisp);
            }
        }
        /// <summary>
        /// Scans the manifest resource names, compares them ignoring case, and returns the text of
        /// the first match, or null when none matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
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
        #endregion

        /// <summary>
        /// Reports whether any inline shape in the active document carries "|signature&lt;n&gt;" in
        /// its Title, as written by OnInsertSignature.
        /// </summary>
        public static bool IsSignatureEmbedded(int signatureNumber)
        {
            foreach (InlineShape shape in Globals.ThisAddIn.Application.ActiveDocument.InlineShapes)
            {                
                if (shape.Title.Contains("|signature" + signatureNumber.ToString()))
                {
                    return true;
                }                
            }
            return false;
        }
    }
    /// <summary>
    /// Plain data record; only AtUtc derives a value from the stored fields.
    /// </summary>
    public class RedactionMapEntry
    {
        public string Op;          // "upsert" | "unset"
        public string Value;       // substitute text
        public string Label;       // short human-readable placeholder tag
        public string Kind;        // entity type
        public string Placeholder; // optional [N] used in OCR text
        public string Source;      // "OCR" | "SCREEN_POINT" | "CHAT_USER" | "IMPORT" | provenance
        public string By;          // "agent" | "user"
        public string At;          // yyyy-MM-dd HH:mm:ss UTC

        /// <summary>
        /// Parses At with the invariant culture. AssumeUniversal with AdjustToUniversal yields a
        /// UTC DateTime, and null or unparsable text yields DateTime.MinValue.
        /// </summary>
        public DateTime AtUtc =>
            DateTime.TryParse(At, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : DateTime.MinValue;
    }

}
