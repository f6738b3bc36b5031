using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the modal forms and message boxes that the add-ins' own code opens while a test
    /// calls it: a timer on the test's thread ticks inside the modal loop and acts on what is open.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>The texts of the message boxes answered since the last <see cref="Reset"/>.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>What a message box is answered with.</summary>
        public static DialogResult MessageReply = DialogResult.OK;

        private static readonly List<KeyValuePair<Type, Action<Form>>> pending = new List<KeyValuePair<Type, Action<Form>>>();
        private static Timer timer;

        /// <summary>Call first in a test that opens dialogs: the timer must live on the test's thread.</summary>
        public static void Reset()
        {
            Messages.Clear();
            pending.Clear();
            MessageReply = DialogResult.OK;
            if (timer != null) timer.Dispose();
            timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        /// <summary>The next time a form of type <typeparamref name="TForm"/> is shown, runs
        /// <paramref name="act"/> on it; act closes it (a button's PerformClick, or DialogResult).</summary>
        public static void Handle<TForm>(Action<TForm> act) where TForm : Form
        {
            if (timer == null) Reset();
            pending.Add(new KeyValuePair<Type, Action<Form>>(typeof(TForm), f => act((TForm)f)));
        }

        private static void Tick()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible) continue;
                if (form.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add(MessageText(form));
                    form.DialogResult = MessageReply;
                    return;
                }
                int i = pending.FindIndex(p => p.Key.IsInstanceOfType(form));
                if (i < 0 || !form.Modal) continue;
                Action<Form> act = pending[i].Value;
                pending.RemoveAt(i);
                // Run outside the tick: a Mono timer does not tick again while its handler runs,
                // so a dialog that act opens would otherwise never be answered.
                form.BeginInvoke((Action)(() => act(form)));
                return;
            }
        }

        private static string MessageText(Form box)
        {
            FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? box.Text : (string)field.GetValue(box);
        }
    }
}
