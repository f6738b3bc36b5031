namespace PelviFen
{
    /// <summary>
    /// This subclass exists only to reach AxHost's protected static picture converter. The
    /// private constructor keeps it from being instantiated.
    /// </summary>
    internal class AxHostConverter : System.Windows.Forms.AxHost
    {
        private AxHostConverter() : base("")
        {
        }
        public static stdole.IPictureDisp ImageToPictureDisp(System.Drawing.Image image)
        {
            return (stdole.IPictureDisp)System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
        }
    }
}
