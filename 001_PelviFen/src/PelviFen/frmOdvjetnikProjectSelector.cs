/*
 * Lets the user search the server's projects by name and file the e-mail into the project they
 * pick. Each search empties and refills the visible list and projectIds together, so a list index
 * always picks the matching id. The ribbon given to the constructor builds and runs the search and
 * receives the chosen id. The form closes after tracking or on cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace PelviFen
{
    public class frmOdvjetnikProjectSelector : Form
    {
        /// <summary>
        /// Supplies the search command, runs it and files the e-mail; it must not be null, because
        /// both the search and the track handlers call it.
        /// </summary>
        FendeFenOdvjetnikRibbon curRibbon;
        // The ids of the listed projects, in the order of the list.
        List<string> projectIds = new List<string>();

        public frmOdvjetnikProjectSelector(FendeFenOdvjetnikRibbon ribbon)
        {
            curRibbon = ribbon;
            InitializeComponent();
        }

        /// <summary>
        /// Runs the server's project search command with the typed text in place of search_pattern,
        /// escaped as TrackEmailToProject escapes its id, and lists each project's name.
        /// </summary>
        private void buttonSearch_Click(object sender, EventArgs e)
        {
            // Both lists are cleared before anything else, even on empty input, so they never fall
            // out of step.
            listBoxProjects.Items.Clear();
            projectIds.Clear();
            if (String.IsNullOrWhiteSpace(textBoxSearch.Text))
            {
                labelStatus.Text = "Type a project name to search for.";
                return;
            }

            // Backslashes are doubled first and quotes escaped second; in the other order the
            // backslash put before each quote would itself be doubled, leaving the quote bare.
            string command = curRibbon.GetProjectSearchCommand().Replace("search_pattern", textBoxSearch.Text.Replace("\\", "\\\\").Replace("\"", "\\\""));
            JToken projects = curRibbon.ExecuteCommand(command);
            if (projects != null)
            {
                // Ids and names are added as pairs, so position n in the list box is
                // projectIds[n].
                foreach (JToken project in projects)
                {
                    projectIds.Add(project["id"].ToString());
                    listBoxProjects.Items.Add(project["name"].ToString());
                }
            }
            labelStatus.Text = projectIds.Count == 0 ? "No project matches \"" + textBoxSearch.Text + "\"." : "";
        }

        /// <summary>
        /// Files the e-mail into the chosen project and closes the selector.
        /// </summary>
        private void buttonTrack_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, including a double-click on empty list
            // space, since the list's DoubleClick also runs this handler.
            if (listBoxProjects.SelectedIndex < 0)
            {
                labelStatus.Text = "Choose a project from the list.";
                return;
            }
            curRibbon.TrackEmailToProject(projectIds[listBoxProjects.SelectedIndex]);
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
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

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.textBoxSearch = new TextBox();
            this.buttonSearch = new Button();
            this.listBoxProjects = new ListBox();
            this.labelStatus = new Label();
            this.buttonTrack = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(9, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(40, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Project";
            // 
            // textBoxSearch
            // 
            this.textBoxSearch.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.textBoxSearch.Location = new Point(55, 12);
            this.textBoxSearch.Name = "textBoxSearch";
            this.textBoxSearch.Size = new Size(332, 20);
            this.textBoxSearch.TabIndex = 1;
            // 
            // buttonSearch
            // 
            this.buttonSearch.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.buttonSearch.Location = new Point(393, 10);
            this.buttonSearch.Name = "buttonSearch";
            this.buttonSearch.Size = new Size(95, 23);
            this.buttonSearch.TabIndex = 2;
            this.buttonSearch.Text = "&Search";
            this.buttonSearch.UseVisualStyleBackColor = true;
            this.buttonSearch.Click += new EventHandler(this.buttonSearch_Click);
            // 
            // listBoxProjects
            // 
            this.listBoxProjects.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.listBoxProjects.Location = new Point(12, 41);
            this.listBoxProjects.Name = "listBoxProjects";
            this.listBoxProjects.Size = new Size(476, 238);
            this.listBoxProjects.TabIndex = 3;
            this.listBoxProjects.DoubleClick += new EventHandler(this.buttonTrack_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.labelStatus.ForeColor = Color.DarkOrange;
            this.labelStatus.Location = new Point(9, 287);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(479, 17);
            this.labelStatus.TabIndex = 4;
            // 
            // buttonTrack
            // 
            this.buttonTrack.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonTrack.Location = new Point(349, 310);
            this.buttonTrack.Name = "buttonTrack";
            this.buttonTrack.Size = new Size(139, 23);
            this.buttonTrack.TabIndex = 5;
            this.buttonTrack.Text = "&Track E-mail";
            this.buttonTrack.UseVisualStyleBackColor = true;
            this.buttonTrack.Click += new EventHandler(this.buttonTrack_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonCancel.Location = new Point(204, 310);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(139, 23);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // frmOdvjetnikProjectSelector
            // 
            this.AcceptButton = this.buttonSearch;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(500, 345);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonTrack);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.listBoxProjects);
            this.Controls.Add(this.buttonSearch);
            this.Controls.Add(this.textBoxSearch);
            this.Controls.Add(this.label1);
            this.Name = "frmOdvjetnikProjectSelector";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FendeFen E-mail Tracking";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label label1;
        private TextBox textBoxSearch;
        private Button buttonSearch;
        private ListBox listBoxProjects;
        private Label labelStatus;
        private Button buttonTrack;
        private Button buttonCancel;
    }
}
