/*
 * A settings dialog that shows and edits the server connection and email archiving options held by
 * a ribbon object. Setting Ribbon loads the ribbon's configuration into the controls, and it must
 * happen before either button is clicked, because both handlers read curRibbon. Test Connection
 * checks the entered values against the server without saving them. Apply writes the token to a
 * secret store, writes the other values to the local registry, then has the ribbon load its
 * configuration again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PelviFen
{
    public class frmOdvjetnikPluginConfiguration : Form
    {
        /// <summary>
        /// Write-only. Runs LoadConfiguration on the new ribbon first, then copies its values into
        /// the controls.
        /// </summary>
        public FendeFenOdvjetnikRibbon Ribbon
        {
            set
            {
                curRibbon = value;
                curRibbon.LoadConfiguration();
                textBoxURL.Text = curRibbon._odoo_url;
                textBoxDB.Text = curRibbon._odoo_db;
                textBoxUser.Text = curRibbon._odoo_user;

                // A stored token is shown only as the FAKE_TOKEN placeholder, so the secret itself
                // never appears in the text box; a null or empty token leaves the box blank.
                if (!String.IsNullOrEmpty(curRibbon._odoo_token))
                {
                    textBoxToken.Text = FAKE_TOKEN;
                }
                else
                {
                    textBoxToken.Text = "";
                }

                checkBoxSavePDF.Checked = curRibbon._email_archive_pdf;
                checkBoxArchivingFlag.Checked = curRibbon._email_archiving_flag;
            }
        }
        FendeFenOdvjetnikRibbon curRibbon;

        public frmOdvjetnikPluginConfiguration()
        {
            InitializeComponent();
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            // If the box still holds the placeholder, the stored token is sent instead; any other
            // text, even empty, is sent as typed.
            string pass = textBoxToken.Text;

            //Use stored token if user did not change password in configuration!
            if (pass == FAKE_TOKEN)
                pass = curRibbon._odoo_token;

            if (BelviRix.BelviRix.TestConnectionToServer(textBoxDB.Text, textBoxURL.Text, textBoxUser.Text, pass))
            {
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
        /// The token is saved only when the text differs from the placeholder, so an unchanged box
        /// keeps the stored secret. The checkboxes are saved as bool.ToString(), giving "True" or
        /// "False".
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            //Change password if user changed it in configuration!
            if (textBoxToken.Text != FAKE_TOKEN)
                SydaVik.FendeFenSecretStore.WriteSecret(SydaVik.FendeFenLocalRegistry.Key_Odoo_Token, textBoxToken.Text);

            SydaVik.FendeFenLocalRegistry.StoreInRegistry(SydaVik.FendeFenLocalRegistry.Key_Odoo_User, textBoxUser.Text);
            SydaVik.FendeFenLocalRegistry.StoreInRegistry(SydaVik.FendeFenLocalRegistry.Key_Odoo_Database, textBoxDB.Text);
            SydaVik.FendeFenLocalRegistry.StoreInRegistry(SydaVik.FendeFenLocalRegistry.Key_Odoo_URL, textBoxURL.Text);
            SydaVik.FendeFenLocalRegistry.StoreInRegistry(SydaVik.FendeFenLocalRegistry.Key_Email_Archiving_Flag, checkBoxArchivingFlag.Checked.ToString());
            SydaVik.FendeFenLocalRegistry.StoreInRegistry(SydaVik.FendeFenLocalRegistry.Key_Email_Archive_PDF, checkBoxSavePDF.Checked.ToString());

            // Blanks the ribbon's cached connection values before LoadConfiguration runs again
            // after the save.
            curRibbon._odoo_token = curRibbon._odoo_db = curRibbon._odoo_url = curRibbon._odoo_user = "";
            curRibbon.LoadConfiguration();
        }

        const string pk = "MFwwDQYJ";
        const string sk = "MIIBUwIB";
        /// <summary>
        /// Marker for an unchanged token. If a user types exactly this text, it is treated as no
        /// change and is not saved.
        /// </summary>
        const string FAKE_TOKEN = "fake_password_for_display";

        private void frmOdvjetnikPluginConfiguration_Load(object sender, EventArgs e)
        {
            // Replaces the title set in InitializeComponent and appends the assembly version.
            this.Text = "FendeFen Outlook Plugin Configuration " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Log Task and Advanced controls are created disabled, and neither handler reads them.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmOdvjetnikPluginConfiguration));
            this.groupBox1 = new GroupBox();
            this.buttonTest = new Button();
            this.textBoxToken = new TextBox();
            this.label4 = new Label();
            this.textBoxUser = new TextBox();
            this.label3 = new Label();
            this.textBoxDB = new TextBox();
            this.label2 = new Label();
            this.textBoxURL = new TextBox();
            this.label1 = new Label();
            this.groupBox2 = new GroupBox();
            this.textBoxTaskDescFormula = new TextBox();
            this.label6 = new Label();
            this.textBoxTaskNameFormula = new TextBox();
            this.label5 = new Label();
            this.checkBoxAddLogTask = new CheckBox();
            this.groupBox3 = new GroupBox();
            this.checkBox2 = new CheckBox();
            this.checkBox1 = new CheckBox();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.groupBox4 = new GroupBox();
            this.checkBoxArchivingFlag = new CheckBox();
            this.checkBoxSavePDF = new CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.buttonTest);
            this.groupBox1.Controls.Add(this.textBoxToken);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textBoxUser);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.textBoxDB);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.textBoxURL);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(5, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(789, 180);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Server Connection";
            // 
            // buttonTest
            // 
            this.buttonTest.Location = new Point(76, 143);
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.Size = new Size(139, 23);
            this.buttonTest.TabIndex = 8;
            this.buttonTest.Text = "&Test Connection";
            this.buttonTest.UseVisualStyleBackColor = true;
            this.buttonTest.Click += new EventHandler(this.buttonTest_Click);
            // 
            // textBoxToken
            // 
            this.textBoxToken.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxToken.Location = new Point(76, 111);
            this.textBoxToken.Name = "textBoxToken";
            this.textBoxToken.PasswordChar = '*';
            this.textBoxToken.Size = new Size(707, 20);
            this.textBoxToken.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(32, 114);
            this.label4.Name = "label4";
            this.label4.Size = new Size(38, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Token";
            // 
            // textBoxUser
            // 
            this.textBoxUser.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxUser.Location = new Point(76, 85);
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.Size = new Size(707, 20);
            this.textBoxUser.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(41, 88);
            this.label3.Name = "label3";
            this.label3.Size = new Size(29, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "User";
            // 
            // textBoxDB
            // 
            this.textBoxDB.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxDB.Location = new Point(76, 59);
            this.textBoxDB.Name = "textBoxDB";
            this.textBoxDB.Size = new Size(707, 20);
            this.textBoxDB.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(14, 62);
            this.label2.Name = "label2";
            this.label2.Size = new Size(56, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Server DB";
            // 
            // textBoxURL
            // 
            this.textBoxURL.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxURL.Location = new Point(76, 33);
            this.textBoxURL.Name = "textBoxURL";
            this.textBoxURL.Size = new Size(707, 20);
            this.textBoxURL.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 36);
            this.label1.Name = "label1";
            this.label1.Size = new Size(63, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Server URL";
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.textBoxTaskDescFormula);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.textBoxTaskNameFormula);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.checkBoxAddLogTask);
            this.groupBox2.Location = new Point(5, 268);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(789, 123);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Log Task";
            // 
            // textBoxTaskDescFormula
            // 
            this.textBoxTaskDescFormula.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxTaskDescFormula.Enabled = false;
            this.textBoxTaskDescFormula.Location = new Point(128, 83);
            this.textBoxTaskDescFormula.Name = "textBoxTaskDescFormula";
            this.textBoxTaskDescFormula.Size = new Size(655, 20);
            this.textBoxTaskDescFormula.TabIndex = 4;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Enabled = false;
            this.label6.Location = new Point(14, 86);
            this.label6.Name = "label6";
            this.label6.Size = new Size(108, 13);
            this.label6.TabIndex = 3;
            this.label6.Text = "Task Desc. (Formula)";
            // 
            // textBoxTaskNameFormula
            // 
            this.textBoxTaskNameFormula.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxTaskNameFormula.Enabled = false;
            this.textBoxTaskNameFormula.Location = new Point(128, 57);
            this.textBoxTaskNameFormula.Name = "textBoxTaskNameFormula";
            this.textBoxTaskNameFormula.Size = new Size(655, 20);
            this.textBoxTaskNameFormula.TabIndex = 2;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Enabled = false;
            this.label5.Location = new Point(14, 60);
            this.label5.Name = "label5";
            this.label5.Size = new Size(108, 13);
            this.label5.TabIndex = 1;
            this.label5.Text = "Task Name (Formula)";
            // 
            // checkBoxAddLogTask
            // 
            this.checkBoxAddLogTask.AutoSize = true;
            this.checkBoxAddLogTask.Enabled = false;
            this.checkBoxAddLogTask.Location = new Point(17, 31);
            this.checkBoxAddLogTask.Name = "checkBoxAddLogTask";
            this.checkBoxAddLogTask.Size = new Size(93, 17);
            this.checkBoxAddLogTask.TabIndex = 0;
            this.checkBoxAddLogTask.Text = "Add Log Task";
            this.checkBoxAddLogTask.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.checkBox2);
            this.groupBox3.Controls.Add(this.checkBox1);
            this.groupBox3.Location = new Point(5, 396);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(789, 83);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Advanced Plugin Configuration";
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Enabled = false;
            this.checkBox2.Location = new Point(17, 51);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new Size(300, 17);
            this.checkBox2.TabIndex = 7;
            this.checkBox2.Text = "Use Conversation Tracking for automated e-Mail archiving";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Enabled = false;
            this.checkBox1.Location = new Point(17, 28);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(231, 17);
            this.checkBox1.TabIndex = 6;
            this.checkBox1.Text = "Use Office Server AI e-Mail Body Extraction";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(655, 490);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new Size(139, 23);
            this.buttonOk.TabIndex = 9;
            this.buttonOk.Text = "&Apply Configuation";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(510, 490);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(139, 23);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.groupBox4.Controls.Add(this.checkBoxArchivingFlag);
            this.groupBox4.Controls.Add(this.checkBoxSavePDF);
            this.groupBox4.Location = new Point(5, 189);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new Size(789, 74);
            this.groupBox4.TabIndex = 8;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Email Archiving";
            // 
            // checkBoxArchivingFlag
            // 
            this.checkBoxArchivingFlag.AutoSize = true;
            this.checkBoxArchivingFlag.Location = new Point(17, 49);
            this.checkBoxArchivingFlag.Name = "checkBoxArchivingFlag";
            this.checkBoxArchivingFlag.Size = new Size(205, 17);
            this.checkBoxArchivingFlag.TabIndex = 7;
            this.checkBoxArchivingFlag.Text = "Put Archiving Flag for Archived Emails";
            this.checkBoxArchivingFlag.UseVisualStyleBackColor = true;
            // 
            // checkBoxSavePDF
            // 
            this.checkBoxSavePDF.AutoSize = true;
            this.checkBoxSavePDF.Location = new Point(17, 26);
            this.checkBoxSavePDF.Name = "checkBoxSavePDF";
            this.checkBoxSavePDF.Size = new Size(152, 17);
            this.checkBoxSavePDF.TabIndex = 6;
            this.checkBoxSavePDF.Text = "Additional PDF Email Save";
            this.checkBoxSavePDF.UseVisualStyleBackColor = true;
            // 
            // frmOdvjetnikPluginConfiguration
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 523);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmOdvjetnikPluginConfiguration";
            this.Text = "Odvjetnik Plugin Configuration";
            this.Load += new EventHandler(this.frmOdvjetnikPluginConfiguration_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }

        private GroupBox groupBox1;
        private TextBox textBoxURL;
        private Label label1;
        private TextBox textBoxToken;
        private Label label4;
        private TextBox textBoxUser;
        private Label label3;
        private TextBox textBoxDB;
        private Label label2;
        private Button buttonTest;
        private GroupBox groupBox2;
        private TextBox textBoxTaskDescFormula;
        private Label label6;
        private TextBox textBoxTaskNameFormula;
        private Label label5;
        private CheckBox checkBoxAddLogTask;
        private GroupBox groupBox3;
        private CheckBox checkBox2;
        private CheckBox checkBox1;
        private Button buttonOk;
        private Button buttonCancel;
        private GroupBox groupBox4;
        private CheckBox checkBoxArchivingFlag;
        private CheckBox checkBoxSavePDF;
    }
}
