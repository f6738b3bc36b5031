/*
 * Builds, in code, a fixed-size dialog that collects what goes with a document sent for signature.
 * Its inputs are public fields. Send and Cancel close it with OK or Cancel, and Enter and Escape
 * press them. When it loads, each of the four receiver boxes is enabled only if the ribbon reports
 * the matching numbered signature in the active document.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// Asks for what OnExecuteSign sends with the document: language, date/time flag, disclaimers
    /// and one receiver per signature the document holds.
    /// </summary>
    public class frmExecuteSign : Form
    {
        /// <summary>The languages BelviRix.SendDocumentForSignature turns into its codes (en, mt) or passes on (de).</summary>
        internal static readonly object[] Languages = { "English", "Misntech", "de" };

        public CheckBox checkBoxInsertSignatureDateTime;
        public ComboBox comboBoxSignatureLang;
        public TextBox txtDisclaimer1;
        public TextBox txtDisclaimer2;
        public TextBox txtDisclaimer3;
        public TextBox textBoxSignature1Receiver;
        public TextBox textBoxSignature2Receiver;
        public TextBox textBoxSignature3Receiver;
        public TextBox textBoxSignature4Receiver;
        internal Button buttonOk;

        public frmExecuteSign()
        {
            Text = "Send for Signature";
            ClientSize = new Size(520, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = FendeFenIcon.Load();

            // The combo keeps the default WinForms DropDown style, so a language not in Languages
            // can also be typed.
            comboBoxSignatureLang = new ComboBox { Location = new Point(160, 12), Size = new Size(150, 21) };
            comboBoxSignatureLang.Items.AddRange(Languages);
            // Labels sit 3 pixels below the top of their control, as AddRow places them, so they
            // line up with the control's text.
            AddLabel("Language", 15);
            Controls.Add(comboBoxSignatureLang);
            checkBoxInsertSignatureDateTime = new CheckBox { Text = "Insert signature date/time", Location = new Point(160, 40), Size = new Size(250, 17) };
            Controls.Add(checkBoxInsertSignatureDateTime);
            // Rows are 26 pixels apart; the disclaimers start 36 below the last receiver, leaving
            // a wider gap between the two groups.
            textBoxSignature1Receiver = AddRow("Signature 1 receiver", 66);
            textBoxSignature2Receiver = AddRow("Signature 2 receiver", 92);
            textBoxSignature3Receiver = AddRow("Signature 3 receiver", 118);
            textBoxSignature4Receiver = AddRow("Signature 4 receiver", 144);
            txtDisclaimer1 = AddRow("Disclaimer 1", 180);
            txtDisclaimer2 = AddRow("Disclaimer 2", 206);
            txtDisclaimer3 = AddRow("Disclaimer 3", 232);

            // Setting DialogResult on the buttons makes a modal form close with that result when
            // either one is clicked.
            buttonOk = new Button { Text = "&Send", DialogResult = DialogResult.OK, Location = new Point(350, 290), Size = new Size(75, 23) };
            Button buttonCancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(435, 290), Size = new Size(75, 23) };
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A receiver is asked only for a signature picture the active document holds.
            TextBox[] receivers = { textBoxSignature1Receiver, textBoxSignature2Receiver, textBoxSignature3Receiver, textBoxSignature4Receiver };
            // Signature number n, from 1 to 4, enables receivers[n - 1].
            for (int n = 1; n <= 4; n++)
            {
                receivers[n - 1].Enabled = FendeFenOdvjetnikRibbon.IsSignatureEmbedded(n);
            }
        }

        private void AddLabel(string text, int top)
        {
            // Labels are right-aligned in a 144-pixel column ending at x 154, 6 pixels left of the
            // boxes at x 160.
            Controls.Add(new Label { Text = text, Location = new Point(10, top), Size = new Size(144, 17), TextAlign = ContentAlignment.TopRight });
        }

        /// <summary>
        /// Returns the box so the constructor can keep it in a field; the label needs no reference.
        /// </summary>
        private TextBox AddRow(string label, int top)
        {
            AddLabel(label, top + 3);
            TextBox box = new TextBox { Location = new Point(160, top), Size = new Size(350, 20) };
            Controls.Add(box);
            return box;
        }
    }
}
