using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// The Send button's two honest states. Redacting is the protected path and reads as one.
    /// Sending unredacted has no homely meaning, and an orange "Force send" button is easy to read
    /// as a red Send-and-Tidy variant, a different idea. So the unredacted state is named for the
    /// risk and given its own colour, and nothing else changes -- the gate still opens the same
    /// way, and the server still records which branch ran.
    /// </summary>
    public static class FendeFenRiskStyle
    {
        public const string SafeSendText = "Redact && Send";
        public const string RiskySendText = "Send WITHOUT redacting";

        private static readonly Color WarnBack      = Color.FromArgb(255, 224, 130);
        private static readonly Color WarnText      = Color.FromArgb(120, 53, 15);
        private static readonly Color WarnBackOff   = Color.FromArgb(247, 238, 214);
        private static readonly Color WarnTextOff   = Color.FromArgb(176, 152, 122);
        private static readonly Color WarnEdgeOff   = Color.FromArgb(214, 200, 176);

        /// <summary>The one place the states are decided, so they cannot drift apart.</summary>
        public static void ApplySend(Button send, bool redacting)
        {
            // A null button is ignored, so callers may pass a control that has not been built yet.
            if (send == null) return;

            if (redacting)
            {
                send.Text = SafeSendText;
                // Restoring the visual-style back colour undoes the flat warning colours the
                // unredacted branch set, so toggling back leaves no yellow behind.
                send.UseVisualStyleBackColor = true;
                send.FlatStyle = FlatStyle.Standard;
                send.ForeColor = SystemColors.ControlText;
                send.Font = new Font(send.Font, FontStyle.Regular);
                return;
            }

            send.Text = RiskySendText;
            send.UseVisualStyleBackColor = false;
            send.FlatStyle = FlatStyle.Flat;
            send.FlatAppearance.BorderSize = 1;
            send.Font = new Font(send.Font, FontStyle.Bold);
            // Removing before adding keeps exactly one Repaint handler however many times the
            // unredacted state is applied.
            send.EnabledChanged -= Repaint;
            send.EnabledChanged += Repaint;
            // Paints once now, because EnabledChanged fires only on a later change of Enabled.
            Repaint(send, EventArgs.Empty);
        }

        private static void Repaint(object sender, EventArgs e)
        {
            var send = sender as Button;
            // The handler stays attached after switching back to redacting; checking the text
            // keeps it from recolouring the standard button.
            if (send == null || send.Text != RiskySendText) return;

            // Off is toned DOWN, not recoloured. The pale yellow it used to take is the colour of
            // the unchecked CHECKBOX states -- In review, and Send WITHOUT redacting before this
            // card existed -- so this button, disabled until a body is redacted, was a second thing
            // that also meant "unchecked". It reads as off now because it is quieter, not different
            // in kind.
            send.BackColor = send.Enabled ? WarnBack : WarnBackOff;
            send.ForeColor = send.Enabled ? WarnText : WarnTextOff;
            send.FlatAppearance.BorderColor = send.Enabled ? WarnText : WarnEdgeOff;
        }
    }
}
