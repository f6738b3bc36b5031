using System;
using System.Collections.Generic;

namespace PelviFen
{
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Interop.Outlook.Application Application;

        protected override void Initialize()
        {
            this.Application = (Microsoft.Office.Interop.Outlook.Application)this.HostApplication;
            Globals.ThisAddIn = this;
        }

        /// <summary>
        /// Outlook asks for the ribbon object once, at start-up, and calls its callbacks by name.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new FendeFenOdvjetnikRibbon();
        }

        /// <summary>
        /// The add-in declares no form regions, so every explorer or inspector gets an empty collection.
        /// </summary>
        internal Microsoft.Office.Tools.Outlook.FormRegionCollectionBase GetFormRegions(object window, Type formRegionCollectionType)
        {
            return (Microsoft.Office.Tools.Outlook.FormRegionCollectionBase)Activator.CreateInstance(formRegionCollectionType, new List<Microsoft.Office.Tools.Outlook.IFormRegion>());
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn;
    }
}
