/*
 * A dialog that shows the fields of the active document's template model as a tree and reports
 * which field the user chose. Callers call ShowInsert or ShowOptional before showing it, and
 * SetMode drops the previous choice and reads the top-level fields again through AddFields. A
 * relational node's children are read only when it is first expanded. AfterSelect stores the
 * chosen Field for the public properties to read after the dialog closes, and fills the value list
 * from that field's choices.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FendeFen
{
    /// <summary>
    /// Lists the fields of the active document's template model. A relational field opens into
    /// the fields of its related model; a field reached that way is named "parent#child".
    /// Insert mode offers a formatting, optional mode asks for the value the block tests.
    /// </summary>
    public class frmFieldSelector : Form
    {
        /// <summary>
        /// Per-node data kept in the node's Tag. Name and Title carry the prefixes of every
        /// relational parent on the path, an empty Relation marks a plain field, and Detail is
        /// parsed only when it starts with "[".
        /// </summary>
        private class Field
        {
            public string Name, Title, Relation, Detail;
        }

        private readonly FendeFenOdvjetnikRibbon ribbon;
        internal TreeView treeFields;
        public ComboBox comboBoxFormatting;
        internal ComboBox comboBoxValue;
        private Label labelStatus;
        private Label labelFormatting;
        private Label labelValue;
        internal Button buttonOk;

        // Kept from AfterSelect: the tree's own selection does not outlive the closed dialog under Mono.
        private Field selected;

        /// <summary>
        /// Gives "" rather than null while nothing is selected, so callers test for an empty name.
        /// </summary>
        public string SelectedTechnicalFieldName { get { return selected == null ? "" : selected.Name; } }
        public string SelectedTechnicalFieldDisplayTitle { get { return selected == null ? "" : selected.Title; } }
        /// <summary>
        /// Reads Text, not the selected item, because the default DropDown style also lets the user
        /// type a value that is not in the list.
        /// </summary>
        public string SelectedTechnicalFieldValue { get { return comboBoxValue.Text; } }

        public frmFieldSelector(FendeFenOdvjetnikRibbon ribbon)
        {
            this.ribbon = ribbon;
            ClientSize = new Size(420, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = FendeFenIcon.Load();

            labelStatus = new Label { Location = new Point(10, 10), Size = new Size(400, 30) };
            treeFields = new TreeView { Location = new Point(10, 42), Size = new Size(400, 320), HideSelection = false };
            treeFields.BeforeExpand += treeFields_BeforeExpand;
            treeFields.AfterSelect += treeFields_AfterSelect;
            labelFormatting = new Label { Text = "Formatting", Location = new Point(10, 378), Size = new Size(90, 17) };
            comboBoxFormatting = new ComboBox { Location = new Point(105, 375), Size = new Size(305, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxFormatting.Items.AddRange(new object[] { "", "UPPERCASE", "lowercase", "Title Case", "Cardinal", "Ordinal", "Date Formal (1. January 2025)" });
            // Sits at the same place as the formatting pair, and SetMode shows only one of the two
            // pairs.
            labelValue = new Label { Text = "Value", Location = new Point(10, 378), Size = new Size(90, 17) };
            comboBoxValue = new ComboBox { Location = new Point(105, 375), Size = new Size(305, 21) };
            buttonOk = new Button { Text = "&OK", DialogResult = DialogResult.OK, Location = new Point(254, 435), Size = new Size(75, 23) };
            Button buttonCancel = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(335, 435), Size = new Size(75, 23) };
            Controls.AddRange(new Control[] { labelStatus, treeFields, labelFormatting, comboBoxFormatting, labelValue, comboBoxValue, buttonOk, buttonCancel });
            // Focus starts after the tree: a focused tree selects its first field, and no field is a valid answer.
            treeFields.TabIndex = Controls.Count;
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }

        public void ShowInsert()
        {
            Text = "Insert Field";
            SetMode(true);
        }

        public void ShowOptional()
        {
            Text = "Optional Block";
            SetMode(false);
        }

        private void SetMode(bool insert)
        {
            labelFormatting.Visible = comboBoxFormatting.Visible = insert;
            labelValue.Visible = comboBoxValue.Visible = !insert;
            // Clears the formatting chosen in the previous use of the dialog.
            comboBoxFormatting.SelectedIndex = -1;
            comboBoxValue.Items.Clear();
            comboBoxValue.Text = "";
            // Without this, reopening the dialog would still report the last run's field after the
            // tree is rebuilt.
            selected = null;
            // The active document may have changed since the last time, so the list is read anew.
            treeFields.Nodes.Clear();
            string model = ribbon.GetCurrentDocumentTemplateModel();
            // An empty model name means the active document is not an opened template.
            if (model == "")
            {
                labelStatus.Text = "The active document is not an opened template. Open one with Templates first.";
                return;
            }
            if (AddFields(treeFields.Nodes, model, "", ""))
            {
                labelStatus.Text = "Fields of " + model + ":";
            }
            else
            {
                labelStatus.Text = "No fields of " + model + " could be read. Is the server reachable and the configuration right?";
            }
        }

        private bool AddFields(TreeNodeCollection nodes, string model, string namePrefix, string titlePrefix)
        {
            // One call per tree level, for the top level and for each first expansion.
            var fields = BelviRix.BelviRix.GetFields(model, ribbon._odoo_db, ribbon._odoo_url, ribbon._odoo_user, ribbon._odoo_token);
            foreach (var f in fields.OrderBy(f => f.fieldCaption))
            {
                TreeNode node = nodes.Add(f.fieldCaption + " (" + f.fieldName + ")");
                // For example, prefixes "customer#" and "Customer " with field "name" captioned
                // "Name" give Name "customer#name" and Title "Customer Name".
                node.Tag = new Field { Name = namePrefix + f.fieldName, Title = titlePrefix + f.fieldCaption, Relation = f.tableReference, Detail = f.fieldDetail };
                if (f.tableReference != "")
                {
                    // A placeholder child makes the node expandable; its fields are read on demand.
                    node.Nodes.Add("...");
                }
            }
            // A count of zero covers both a failed read and a model without fields, and SetMode
            // reports both the same way.
            return fields.Count > 0;
        }

        private void treeFields_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            Field field = e.Node.Tag as Field;
            // Only the placeholder is a lone child without a Tag, because loaded field nodes
            // always carry a Field. If the related model yields no fields, the node is left
            // childless and is not read again.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
            {
                e.Node.Nodes.Clear();
                // Prefixes build up level by level, so a field two relations deep gets a name like
                // "customer#country#code".
                AddFields(e.Node.Nodes, field.Relation, field.Name + "#", field.Title + " ");
            }
        }

        private void treeFields_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A selection field offers its stored values, e.g. [["draft","Draft"],["paid","Paid"]].
            selected = e.Node.Tag as Field;
            comboBoxValue.Items.Clear();
            if (selected != null && selected.Detail.StartsWith("["))
            {
                foreach (JToken choice in JArray.Parse(selected.Detail))
                {
                    // Adds the first element of each pair, the stored value, and not its label.
                    comboBoxValue.Items.Add(choice[0].ToString());
                }
            }
        }
    }
}
