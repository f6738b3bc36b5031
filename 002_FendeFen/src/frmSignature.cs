/*
 * Builds a small fixed dialog with a list of four signature entries and Insert and Cancel buttons;
 * the caller shows it modally and reads SelectedSignature once it has closed with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>Asks which of the four signature pictures (signature1.png..signature4.png) to insert.</summary>
    public class frmSignature : Form
    {
        internal ListBox listSignatures;
        internal Button buttonOk;

        /// <summary>"1" to "4", the number of the chosen picture.</summary>
        public string SelectedSignature
        {
            // SelectedIndex counts from 0, so index 0 gives "1" and index 3 gives "4".
            get { return (listSignatures.SelectedIndex + 1).ToString(); }
        }

        public frmSignature()
        {
            Text = "Insert Signature";
            ClientSize = new Size(260, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = FendeFenIcon.Load();

            listSignatures = new ListBox { Location = new Point(10, 10), Size = new Size(240, 95) };
            listSignatures.Items.AddRange(new object[] { "Signature 1", "Signature 2", "Signature 3", "Signature 4" });
            // The first entry is preselected, so Insert has a picture to report even if the list
            // is never clicked.
            listSignatures.SelectedIndex = 0;
            buttonOk = new Button { Text = "&Insert", DialogResult = DialogResult.OK, Location = new Point(94, 115), Size = new Size(75, 23) };
            Button buttonCancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(175, 115), Size = new Size(75, 23) };
            Controls.Add(listSignatures);
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            // Enter presses Insert and Escape presses Cancel; each closes the dialog through its
            // button's DialogResult.
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }
    }
}
