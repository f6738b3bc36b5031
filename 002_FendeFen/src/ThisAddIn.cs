using System;

namespace FendeFen
{
    /// <summary>
    /// The Word add-in as Office loads it: Office asks it for the ribbon object, then raises
    /// Startup, which runs the quiet update check.
    /// </summary>
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Interop.Word.Application Application;

        private FendeFenOdvjetnikRibbon ribbon;

        protected override void Initialize()
        {
            base.Initialize();
            this.Application = (Microsoft.Office.Interop.Word.Application)this.HostApplication;
            Globals.ThisAddIn = this;
            this.Startup += new EventHandler(ThisAddIn_Startup);
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new FendeFenOdvjetnikRibbon();
            return ribbon;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            FendeFenUpdateCheck.AtStartup(ribbon);
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn;
    }
}
