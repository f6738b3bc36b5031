/*
 * Extracts a file's text through a running Word instance, normalises it and records warnings
 * without disturbing the user's view. A document already open at the same full path is reused and
 * left open. Otherwise the file is opened read-only and hidden, then closed unsaved. The
 * previously active document is reactivated afterwards. Failures become an Unsupported status plus
 * a warning instead of an exception.
 */
using System;
using System.IO;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;
namespace FendeFen
{
    public static class FendeFenWordReader
    {
        /// <summary>
        /// Always passed as PasswordDocument, so a protected file whose password differs fails to
        /// open and lands in the catch below.
        /// </summary>
        const string NoPassword = "fendefen-no-password-supplied";

        // A file that cannot be read says so in `Warnings` and contributes nothing.
        public static ExtractedText Read(Word.Application app, string path)
        {
            var result = new ExtractedText { FileName = Path.GetFileName(path ?? ""), Pages = 1 };
            string full = Path.GetFullPath(path);

            Word.Document alreadyOpen = null;
            // The path match ignores case. A match sets alreadyOpen, which the finally block uses
            // to leave that document open.
            foreach (Word.Document d in app.Documents)
            {
                if (string.Equals(d.FullName, full, StringComparison.OrdinalIgnoreCase)) { alreadyOpen = d; break; }
            }

            // Word activates the document it opens. This add-in runs inside that
            // document, so without restoring it the user's form would jump away.
            Word.Document keepActive = null;
            // Reading ActiveDocument with no documents open can throw, hence the count check and
            // the empty catch.
            try { if (app.Documents.Count > 0) keepActive = app.ActiveDocument; } catch { }

            Word.Document opened = alreadyOpen;
            try
            {
                if (opened == null)
                {
                    // ConfirmConversions off so a native .doc opens silently instead
                    // of blocking on Word's converter dialogue.
                    opened = app.Documents.Open(
                        FileName: full, ReadOnly: true, Visible: false, AddToRecentFiles: false,
                        PasswordDocument: NoPassword, ConfirmConversions: false,
                        OpenAndRepair: false, NoEncodingDialog: true);
                }

                string text = FendeFenTextNormaliser.FromWordText(opened.Content.Text ?? "");

                int revisions = 0;
                // If the revision count cannot be read it stays 0, and no tracked-change warning
                // is added.
                try { revisions = opened.Revisions.Count; } catch { }

                result.Text = FendeFenTextNormaliser.Normalise(text, result.Notes);

                if (revisions > 0)
                    result.Warnings.Add("'" + result.FileName + "' has " + revisions + " tracked change(s). Deleted " +
                        "text is still part of it and WILL be included. " +
                        "Accept or reject the changes and save the file if that text must not go.");

                // Text containing only digits, punctuation or whitespace also counts as empty.
                // Result.Text is still kept.
                if (result.Text.Count(char.IsLetter) == 0)
                {
                    result.Status = TextSourceStatus.Unsupported;
                    result.Warnings.Add("'" + result.FileName + "' has no text. Nothing from it will be sent.");
                }
            }
            catch (Exception ex)
            {
                // Status is set here even if normalisation had already filled Text.
                result.Status = TextSourceStatus.Unsupported;
                result.Warnings.Add("'" + result.FileName + "' could not be opened by Word (" + ex.Message +
                    "). If it is password-protected, open it, remove the protection and add it again. " +
                    "Nothing from it will be sent.");
            }
            finally
            {
                if (opened != null && alreadyOpen == null)
                {
                    // Only documents opened here are closed. The cast picks the interop Close
                    // method over the same-named event.
                    try { ((Word._Document)opened).Close(SaveChanges: false); } catch { }
                }
                // This runs whether or not reading succeeded.
                try { if (keepActive != null) keepActive.Activate(); } catch { }
            }

            return result;
        }
    }
}
