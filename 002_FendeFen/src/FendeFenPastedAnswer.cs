using System.Collections.Generic;

namespace FendeFen
{
    /// <summary>
    /// One option of a pasted answer, as it was printed.
    /// </summary>
    public class PastedOption
    {
        public string Marker = "";   // exactly as printed: A, B, C, 1, 2
        public string Title = "";    // the option's heading
        public string Text = "";     // the option's text (blank when none)
    }

    /// <summary>One pasted answer: its raw text, the text around its options,
    /// and the options themselves.</summary>
    public class PastedAnswer
    {
        /// <summary>What was actually pasted, option lines and all.</summary>
        public string Text = "";

        /// <summary>
        /// Set from outside; nothing in this class reads it.
        /// </summary>
        public string DocumentTag = "";

        /// <summary>Text that stands above the options.</summary>
        public string Before = "";

        public List<PastedOption> Options = new List<PastedOption>();

        /// <summary>Text that runs under the options.</summary>
        public string After = "";

        /// <summary>
        /// False for a plain answer with no recognised options; Before then holds whatever text
        /// there is.
        /// </summary>
        public bool HasOptions { get { return Options.Count > 0; } }

        public List<string> Notes = new List<string>();
    }
}
