/*
 * Shows a dialog that lists the server's templates each time it becomes visible, shows the
 * versions of the picked template and reports the pick through three read-only properties plus its
 * DialogResult. Becoming visible runs LoadTemplates and refills the model box. A selection change
 * in the template list refills the version list. Open and Upload both go through Answer, which
 * needs one selected template before it copies the id, model and version and closes the dialog.
 * Create asks the server for a new template, then reloads the list and selects the new row by its
 * name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// Lists the server's templates and the chosen template's versions. Open answers OK for the
    /// chosen version, the upload button answers Yes (the open document becomes a new version of
    /// the chosen template), and New template creates one.
    /// </summary>
    public class frmOpenTemplate : Form
    {
        /// <summary>
        /// The model name passed to GetTemplates; every load of the list reads the templates from
        /// it.
        /// </summary>
        private const string TemplateModel = "fendefen_dts.fendefen_dt";

        /// <summary>
        /// Supplies the connection fields and the open document's template id; the form keeps it
        /// for its whole life.
        /// </summary>
        private readonly FendeFenOdvjetnikRibbon ribbon;
        internal ListView listTemplates;
        internal ListBox listVersions;
        internal TextBox textBoxNewName;
        internal TextBox textBoxNewDescription;
        internal ComboBox comboBoxNewModel;
        internal Button buttonCreate;
        internal Button buttonOpen;
        internal Button buttonUpload;
        private Label labelStatus;

        /// <summary>
        /// These stay empty until Answer passes its check; the caller reads them after the dialog
        /// closes with OK or Yes.
        /// </summary>
        public string SelectedTemplateVersionId { get; private set; } = "";
        public string SelectedTemplateModel { get; private set; } = "";
        public string SelectedTemplateId { get; private set; } = "";

        public frmOpenTemplate(FendeFenOdvjetnikRibbon ribbon)
        {
            this.ribbon = ribbon;
            Text = "FendeFen Templates";
            ClientSize = new Size(640, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = FendeFenIcon.Load();

            labelStatus = new Label { Location = new Point(10, 8), Size = new Size(620, 17) };
            // HideSelection false keeps the chosen row highlighted while focus is on the version
            // list or a button; MultiSelect false lets Chosen read SelectedItems[0].
            listTemplates = new ListView { Location = new Point(10, 28), Size = new Size(460, 260), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            listTemplates.Columns.Add("Name", 150);
            listTemplates.Columns.Add("Model", 120);
            listTemplates.Columns.Add("Description", 185);
            // A change in selection, including the deselect before a new row is picked, refills
            // the versions; with no row selected the list stays empty.
            listTemplates.SelectedIndexChanged += (s, e) => ShowVersions();
            listVersions = new ListBox { Location = new Point(480, 28), Size = new Size(150, 260) };

            GroupBox groupNew = new GroupBox { Text = "New template", Location = new Point(10, 295), Size = new Size(620, 125) };
            textBoxNewName = new TextBox { Location = new Point(100, 20), Size = new Size(510, 20) };
            textBoxNewDescription = new TextBox { Location = new Point(100, 46), Size = new Size(510, 20) };
            // DropDownList keeps each entry exactly as OnVisibleChanged added it, so
            // buttonCreate_Click can cut the model out of the parentheses.
            comboBoxNewModel = new ComboBox { Location = new Point(100, 72), Size = new Size(510, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            buttonCreate = new Button { Text = "Create", Location = new Point(100, 96), Size = new Size(100, 23) };
            buttonCreate.Click += buttonCreate_Click;
            groupNew.Controls.AddRange(new Control[] {
                new Label { Text = "Name", Location = new Point(10, 23), Size = new Size(85, 17) }, textBoxNewName,
                new Label { Text = "Description", Location = new Point(10, 49), Size = new Size(85, 17) }, textBoxNewDescription,
                new Label { Text = "Model", Location = new Point(10, 75), Size = new Size(85, 17) }, comboBoxNewModel, buttonCreate });

            buttonOpen = new Button { Text = "&Open", Location = new Point(10, 435), Size = new Size(100, 23) };
            // Open needs a selected version as well as a template; without one, Answer only writes
            // a hint.
            buttonOpen.Click += (s, e) => Answer(DialogResult.OK, listVersions.SelectedItem != null);
            buttonUpload = new Button { Text = "&Upload the open document as a new version", Location = new Point(120, 435), Size = new Size(300, 23) };
            // Upload needs only a template; with no version selected Answer stores an empty
            // version id.
            buttonUpload.Click += (s, e) => Answer(DialogResult.Yes, true);
            // The button's DialogResult together with CancelButton closes the dialog with Cancel
            // on a click or on Escape, without a handler.
            Button buttonCancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(530, 435), Size = new Size(100, 23) };
            Controls.AddRange(new Control[] { labelStatus, listTemplates, listVersions, groupNew, buttonOpen, buttonUpload, buttonCancel });
            CancelButton = buttonCancel;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The form is kept by the ribbon, so every showing reads the server anew.
            if (Visible)
            {
                // Passing the open document's template id reselects that template, and through
                // SelectedIndexChanged its versions are shown as well.
                LoadTemplates(ribbon.GetCurrentDocumentTemplateId());
                comboBoxNewModel.Items.Clear();
                // Models are sorted by display name and each entry reads "Name (model)", for
                // example "Project (project.project)".
                foreach (var m in BelviRix.BelviRix.GetModels(ribbon._odoo_db, ribbon._odoo_url, ribbon._odoo_user, ribbon._odoo_token).OrderBy(m => m.Name))
                {
                    comboBoxNewModel.Items.Add(m.Name + " (" + m.Model + ")");
                }
            }
        }

        /// <summary>Lists the templates and selects the one with the given id (e.g. the open document's).</summary>
        private void LoadTemplates(string selectId)
        {
            // Both lists are cleared first, so a reload never leaves versions behind that belong
            // to a template no longer listed.
            listTemplates.Items.Clear();
            listVersions.Items.Clear();
            var templates = BelviRix.BelviRix.GetTemplates(TemplateModel, ribbon._odoo_db, ribbon._odoo_url, ribbon._odoo_user, ribbon._odoo_token);
            foreach (var t in templates)
            {
                ListViewItem item = listTemplates.Items.Add(new ListViewItem(new[] { t.templateName, t.templateModel, t.templateDescription }));
                // The whole tuple is kept in Tag, so Chosen reads the id and the versions back
                // without another server call.
                item.Tag = t;
                // Only an exact id match is selected; an empty selectId, as after Create, selects
                // nothing here.
                item.Selected = t.id == selectId;
            }
            labelStatus.Text = templates.Count > 0 ? "Choose a template and one of its versions:" : "No templates could be read. Is the server reachable and the configuration right?";
        }

        private (string id, string templateName, string templateModel, string templateDescription, List<string> templateVersions) Chosen()
        {
            // Precondition: exactly one row is selected, because the [0] index and the cast need
            // it; both callers check the count first.
            return ((string, string, string, string, List<string>))listTemplates.SelectedItems[0].Tag;
        }

        private void ShowVersions()
        {
            listVersions.Items.Clear();
            if (listTemplates.SelectedItems.Count == 1)
            {
                var t = Chosen();
                listVersions.Items.AddRange(t.templateVersions.ToArray());
                // The last version listed is preselected, so Open works without a click in the
                // version list.
                if (listVersions.Items.Count > 0) listVersions.SelectedIndex = listVersions.Items.Count - 1;
            }
        }

        private void Answer(DialogResult result, bool ready)
        {
            if (listTemplates.SelectedItems.Count != 1 || !ready)
            {
                // For example Open with no version shows "Choose a template and a version first.",
                // while Upload shows "Choose a template first."
                labelStatus.Text = "Choose a template" + (result == DialogResult.OK ? " and a version" : "") + " first.";
                return;
            }
            var t = Chosen();
            SelectedTemplateId = t.id;
            SelectedTemplateModel = t.templateModel;
            SelectedTemplateVersionId = listVersions.SelectedItem == null ? "" : listVersions.SelectedItem.ToString();
            // Setting DialogResult closes a modally shown form, so the properties are filled
            // before it.
            DialogResult = result;
        }

        private void buttonCreate_Click(object sender, EventArgs e)
        {
            // "generic" makes the server read the chosen model from template_model_generic.
            if (textBoxNewName.Text == "" || comboBoxNewModel.SelectedItem == null)
            {
                labelStatus.Text = "A new template needs a name and a model.";
                return;
            }
            string model = comboBoxNewModel.SelectedItem.ToString();
            // Takes the text after the last "(" and drops the closing ")", so "Project
            // (project.project)" gives "project.project"; the last "(" is used so that parentheses
            // inside a display name do not matter.
            model = model.Substring(model.LastIndexOf('(') + 1).TrimEnd(')');
            if (!BelviRix.BelviRix.CreateTemplate(textBoxNewName.Text, textBoxNewDescription.Text, "generic", model, ribbon._odoo_db, ribbon._odoo_url, ribbon._odoo_user, ribbon._odoo_token))
            {
                labelStatus.Text = "The template could not be created.";
                return;
            }
            // The list is reloaded with no id to select; the new row is found by its name below.
            LoadTemplates("");
            foreach (ListViewItem item in listTemplates.Items)
            {
                item.Selected = item.Text == textBoxNewName.Text;
            }
            // The boxes are cleared only after a successful create, so a failure keeps what was
            // typed.
            textBoxNewName.Text = textBoxNewDescription.Text = "";
        }
    }
}
