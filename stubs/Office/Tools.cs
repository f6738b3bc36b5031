// Stand-in for the Visual Studio Tools for Office runtime (Microsoft.Office.Tools and
// Microsoft.Office.Tools.Outlook): the add-in base class through which a host (stubs/Host, or a
// test) starts an add-in as Office does, its custom task panes, and the Outlook form region
// collection base that ThisAddIn.Designer.cs derives from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        private readonly CustomTaskPaneCollection customTaskPanes = new CustomTaskPaneCollection();
        public CustomTaskPaneCollection CustomTaskPanes { get { return customTaskPanes; } }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The Word or Outlook Application the host hands in.</summary>
        protected object HostApplication { get; private set; }

        /// <summary>The add-in binds Application and Globals here.</summary>
        protected virtual void Initialize() { }

        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() { return null; }

        // The host's part, in the order Office takes it.
        public Microsoft.Office.Core.IRibbonExtensibility Connect(object application)
        {
            HostApplication = application;
            Initialize();
            return CreateRibbonExtensibilityObject();
        }

        public void RunStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        public void RunShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>The add-in's task panes; the host docks each visible one.</summary>
    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection() { }

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            panes.Add(pane);
            return pane;
        }

        /// <summary>Takes the pane as the add-in holds it (it keeps it as Microsoft.Office.Core.CustomTaskPane).</summary>
        public bool Remove(Microsoft.Office.Core.CustomTaskPane customTaskPane) { return panes.Remove(customTaskPane as CustomTaskPane); }

        public IEnumerator<CustomTaskPane> GetEnumerator() { return panes.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CustomTaskPane : Microsoft.Office.Core.CustomTaskPane
    {
        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
            Width = control.Width;
        }

        public UserControl Control { get; private set; }
        public string Title { get; private set; }
        public int Width { get; set; }
        public bool Visible { get; set; }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion { }

    public class FormRegionCollectionBase : System.Collections.ObjectModel.ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }
}
