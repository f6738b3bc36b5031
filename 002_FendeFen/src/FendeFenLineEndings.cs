namespace FendeFen
{
    /// <summary>
    /// Line endings for a text box: every kind of break becomes "\r\n",
    /// which the WinForms TextBox needs to show separate lines.
    /// </summary>
    public static class FendeFenLineEndings
    {
        public static string ForBox(string text)
        {
            // Null becomes "", so the box is always given a string.
            if (string.IsNullOrEmpty(text)) return text ?? "";

            // Everything is brought to "\n" first, so an existing "\r\n" does not end up as
            // "\r\r\n".
            return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }
    }
}
