/*
 * Builds the Word add-in's settings dialog in code and moves settings between it, the ribbon's
 * fields and the local store. Assigning Ribbon loads the ribbon's configuration and copies it into
 * the boxes, and Test Connection tries the typed values. Apply writes every box back, the token to
 * the secret store and the rest to the registry, then empties the ribbon's string settings and
 * reloads them. Ribbon has to be assigned before the buttons are used, since both handlers read
 * curRibbon. While a token is stored, its box shows FAKE_TOKEN, and both handlers take that exact
 * text to mean the stored token is kept.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// The Word add-in's settings: the server connection (as in the Outlook add-in) and the
    /// signature settings the ribbon's LoadConfiguration reads.
    /// </summary>
    public class frmOdvjetnikPluginConfiguration : Form
    {
        public FendeFenOdvjetnikRibbon Ribbon
        {
            set
            {
                curRibbon = value;
                // Loading comes first so the copies below read the ribbon's fields after
                // LoadConfiguration has run.
                curRibbon.LoadConfiguration();
                textBoxURL.Text = curRibbon._odoo_url;
                textBoxDB.Text = curRibbon._odoo_db;
                textBoxUser.Text = curRibbon._odoo_user;
                // The real token never goes into the box; the placeholder reads as "unchanged".
                textBoxToken.Text = String.IsNullOrEmpty(curRibbon._odoo_token) ? "" : FAKE_TOKEN;

                // Text is set rather than SelectedItem, so a stored language outside Languages
                // still shows.
                comboBoxSignatureLang.Text = curRibbon._Signature_Language;
                checkBoxInsertSignatureDateTime.Checked = curRibbon._Signature_InsertDateTime_Flag;
                textBoxDateTimeFormat.Text = curRibbon._Signature_DateTime_Format;
                textBoxRequestSubject.Text = curRibbon._Signature_RequestEmail_Subject;
                textBoxRequestText.Text = curRibbon._Signature_RequestEmail_Text;
                textBoxRequestHtml.Text = curRibbon._Signature_RequestEmail_Html;
                textBoxConfirmSubject.Text = curRibbon._Signature_ConfirmEmail_Subject;
                textBoxConfirmText.Text = curRibbon._Signature_ConfirmEmail_Text;
                textBoxConfirmHtml.Text = curRibbon._Signature_ConfirmEmail_Html;
                textBoxDisclaimer1.Text = curRibbon._Signature_Disclaimer1;
                textBoxDisclaimer2.Text = curRibbon._Signature_Disclaimer2;
                textBoxDisclaimer3.Text = curRibbon._Signature_Disclaimer3;
            }
        }
        FendeFenOdvjetnikRibbon curRibbon;

        const string FAKE_TOKEN = "fake_password_for_display";

        public frmOdvjetnikPluginConfiguration()
        {
            InitializeComponent();
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            // The typed URL, database and user are tested rather than the saved ones, so settings
            // can be tried before Apply.
            string pass = textBoxToken.Text;

            //Use stored token if user did not change password in configuration!
            if (pass == FAKE_TOKEN)
                pass = curRibbon._odoo_token;

            // TestConnectionToServer takes the database before the URL, unlike the order of the
            // boxes.
            if (BelviRix.BelviRix.TestConnectionToServer(textBoxDB.Text, textBoxURL.Text, textBoxUser.Text, pass))
            {
                // The result stays on the button until the next test.
                buttonTest.Text = "Connection OK!";
                buttonTest.ForeColor = Color.DarkGreen;
            }
            else
            {
                buttonTest.Text = "Connection Failed";
                buttonTest.ForeColor = Color.DarkOrange;
            }
        }

        /// <summary>
        /// buttonOk carries DialogResult.OK, so a modal dialog closes once this handler returns.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            //Change password if user changed it in configuration!
            if (textBoxToken.Text != FAKE_TOKEN)
                SydaVik.FendeFenSecretStore.WriteSecret(SydaVik.FendeFenLocalRegistry.Key_Odoo_Token, textBoxToken.Text);

            // Every box is stored, whether it changed or not.
            Store(SydaVik.FendeFenLocalRegistry.Key_Odoo_User, textBoxUser.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Odoo_Database, textBoxDB.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Odoo_URL, textBoxURL.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_Language, comboBoxSignatureLang.Text);
            // Stored as bool.ToString(), "True" or "False", which LoadConfiguration's Convert.ToBoolean reads.
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_InsertDateTime_Flag, checkBoxInsertSignatureDateTime.Checked.ToString());
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_DateTime_Format, textBoxDateTimeFormat.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_RequestEmail_Subject, textBoxRequestSubject.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_RequestEmail_Text, textBoxRequestText.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_RequestEmail_Html, textBoxRequestHtml.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Subject, textBoxConfirmSubject.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Text, textBoxConfirmText.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_ConfirmEmail_Html, textBoxConfirmHtml.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_Disclaimer1, textBoxDisclaimer1.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_Disclaimer2, textBoxDisclaimer2.Text);
            Store(SydaVik.FendeFenLocalRegistry.Key_Signature_Disclaimer3, textBoxDisclaimer3.Text);

            // LoadConfiguration reads only the fields that are empty, so they are emptied first
            // and the ribbon then holds what was just stored.
            curRibbon._odoo_token = curRibbon._odoo_user = curRibbon._odoo_db = curRibbon._odoo_url = "";
            curRibbon._Signature_Language = curRibbon._Signature_DateTime_Format = "";
            curRibbon._Signature_RequestEmail_Subject = curRibbon._Signature_RequestEmail_Text = curRibbon._Signature_RequestEmail_Html = "";
            curRibbon._Signature_ConfirmEmail_Subject = curRibbon._Signature_ConfirmEmail_Text = curRibbon._Signature_ConfirmEmail_Html = "";
            curRibbon._Signature_Disclaimer1 = curRibbon._Signature_Disclaimer2 = curRibbon._Signature_Disclaimer3 = "";
            curRibbon.LoadConfiguration();
        }

        private static void Store(string key, string value)
        {
            SydaVik.FendeFenLocalRegistry.StoreInRegistry(key, value);
        }

        private void frmOdvjetnikPluginConfiguration_Load(object sender, EventArgs e)
        {
            // Replaces the title set in InitializeComponent with one that carries the running
            // assembly's four-part version.
            this.Text = "FendeFen Word Plugin Configuration " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>A label at the left and a text box filling the rest of one row of a group.</summary>
        private static TextBox AddRow(GroupBox group, string label, int top)
        {
            // The label column is 150 wide from x 7, ending at 157. The box starts at 163 and is
            // group.Width - 169 wide, so in a 789-wide group it is 620 wide and ends 6 pixels from
            // the right edge; its right anchor then lets it stretch with the group.
            group.Controls.Add(new Label { Text = label, Location = new Point(7, top + 3), Size = new Size(150, 17), TextAlign = ContentAlignment.TopRight });
            TextBox box = new TextBox { Location = new Point(163, top), Size = new Size(group.Width - 169, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            group.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Each group gets its size before its rows are added, because AddRow sizes the boxes from
        /// group.Width. The groups stack top to bottom, the second ending at y 559 with the buttons
        /// at 570. The token box masks its text with '*', which also hides FAKE_TOKEN.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox { Text = "Server Connection", Location = new Point(5, 3), Size = new Size(789, 180), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            this.textBoxURL = AddRow(groupBox1, "Server URL", 33);
            this.textBoxDB = AddRow(groupBox1, "Server DB", 59);
            this.textBoxUser = AddRow(groupBox1, "User", 85);
            this.textBoxToken = AddRow(groupBox1, "Token", 111);
            this.textBoxToken.PasswordChar = '*';
            this.buttonTest = new Button { Text = "&Test Connection", Location = new Point(163, 143), Size = new Size(139, 23), UseVisualStyleBackColor = true };
            this.buttonTest.Click += new EventHandler(this.buttonTest_Click);
            this.groupBox1.Controls.Add(this.buttonTest);

            this.groupBox2 = new GroupBox { Text = "Signature", Location = new Point(5, 189), Size = new Size(789, 370), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            this.groupBox2.Controls.Add(new Label { Text = "Language", Location = new Point(7, 29), Size = new Size(150, 17), TextAlign = ContentAlignment.TopRight });
            this.comboBoxSignatureLang = new ComboBox { Location = new Point(163, 26), Size = new Size(200, 21) };
            this.comboBoxSignatureLang.Items.AddRange(frmExecuteSign.Languages);
            this.groupBox2.Controls.Add(this.comboBoxSignatureLang);
            this.checkBoxInsertSignatureDateTime = new CheckBox { Text = "Insert signature date/time", Location = new Point(163, 52), Size = new Size(250, 17) };
            this.groupBox2.Controls.Add(this.checkBoxInsertSignatureDateTime);
            this.textBoxDateTimeFormat = AddRow(groupBox2, "Date/time format", 74);
            this.textBoxRequestSubject = AddRow(groupBox2, "Request e-mail subject", 100);
            this.textBoxRequestText = AddRow(groupBox2, "Request e-mail text", 126);
            this.textBoxRequestHtml = AddRow(groupBox2, "Request e-mail HTML", 152);
            this.textBoxConfirmSubject = AddRow(groupBox2, "Confirm e-mail subject", 178);
            this.textBoxConfirmText = AddRow(groupBox2, "Confirm e-mail text", 204);
            this.textBoxConfirmHtml = AddRow(groupBox2, "Confirm e-mail HTML", 230);
            this.textBoxDisclaimer1 = AddRow(groupBox2, "Disclaimer 1", 256);
            this.textBoxDisclaimer2 = AddRow(groupBox2, "Disclaimer 2", 282);
            this.textBoxDisclaimer3 = AddRow(groupBox2, "Disclaimer 3", 308);

            this.buttonOk = new Button { Text = "&Apply Configuation", DialogResult = DialogResult.OK, Location = new Point(655, 570), Size = new Size(139, 23), UseVisualStyleBackColor = true };
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
            this.buttonCancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(510, 570), Size = new Size(139, 23), UseVisualStyleBackColor = true };

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 603);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Icon = FendeFenIcon.Load();
            this.Name = "frmOdvjetnikPluginConfiguration";
            this.Text = "Odvjetnik Plugin Configuration";
            this.Load += new EventHandler(this.frmOdvjetnikPluginConfiguration_Load);
        }

        /// <summary>
        /// Internal, so other code in the add-in's assembly can reach the controls.
        /// </summary>
        private GroupBox groupBox1;
        internal TextBox textBoxURL;
        internal TextBox textBoxDB;
        internal TextBox textBoxUser;
        internal TextBox textBoxToken;
        internal Button buttonTest;
        private GroupBox groupBox2;
        internal ComboBox comboBoxSignatureLang;
        internal CheckBox checkBoxInsertSignatureDateTime;
        internal TextBox textBoxDateTimeFormat;
        internal TextBox textBoxRequestSubject;
        internal TextBox textBoxRequestText;
        internal TextBox textBoxRequestHtml;
        internal TextBox textBoxConfirmSubject;
        internal TextBox textBoxConfirmText;
        internal TextBox textBoxConfirmHtml;
        internal TextBox textBoxDisclaimer1;
        internal TextBox textBoxDisclaimer2;
        internal TextBox textBoxDisclaimer3;
        /// <summary>
        /// Applies through buttonOk_Click; buttonCancel only closes with DialogResult.Cancel and
        /// stores nothing.
        /// </summary>
        internal Button buttonOk;
        private Button buttonCancel;
    }
}
