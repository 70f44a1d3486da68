// Stand-in for DarkUI (served by no registry) and gdGCS's dialogs: plain WinForms dialogs.
// Each also writes its text to standard output.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DarkUI.Docking
{
    public class DarkToolWindow : UserControl
    {
    }
}

namespace DarkUI.Forms
{
    public enum DarkDialogButton
    {
        Ok,
        OkCancel,
        YesNo,
    }

    public static class DarkMessageBox
    {
        /// <summary>
        /// All three give the same plain dialog with no icon in this stub, unlike DarkUI, whose
        /// information, warning and error boxes each show their own icon.
        /// </summary>
        public static DialogResult ShowInformation(string text, string caption, DarkDialogButton buttons = DarkDialogButton.Ok) =>
            Show(text, caption, buttons);

        public static DialogResult ShowWarning(string text, string caption, DarkDialogButton buttons = DarkDialogButton.Ok) =>
            Show(text, caption, buttons);

        public static DialogResult ShowError(string text, string caption, DarkDialogButton buttons = DarkDialogButton.Ok) =>
            Show(text, caption, buttons);

        private static DialogResult Show(string text, string caption, DarkDialogButton buttons)
        {
            switch (buttons)
            {
                case DarkDialogButton.YesNo:
                    return gdGCS.Forms.Dialogs.PlainDialog.Show(caption, text, null, ("Yes", DialogResult.Yes), ("No", DialogResult.No)).Item1;
                case DarkDialogButton.OkCancel:
                    return gdGCS.Forms.Dialogs.PlainDialog.Show(caption, text, null, ("OK", DialogResult.OK), ("Cancel", DialogResult.Cancel)).Item1;
                default:
                    return gdGCS.Forms.Dialogs.PlainDialog.Show(caption, text, null, ("OK", DialogResult.OK)).Item1;
            }
        }
    }
}

namespace gdGCS.Forms.Dialogs
{
    public static class PlainDialog
    {
        /// <summary>A modal dialog with a text, an optional input box and buttons</summary>
        public static Tuple<DialogResult, string> Show(string title, string text, string input, params (string text, DialogResult result)[] buttons)
        {
            Console.WriteLine($"[dialog] {title}: {text.Replace(Environment.NewLine, " ").Replace("\n", " ")}");
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(460, 200), MinimizeBox = false, MaximizeBox = false })
            {
                var label = new Label { Text = text, Location = new Point(12, 12), Size = new Size(436, input == null ? 140 : 110) };
                var box = new TextBox { Text = input ?? "", Location = new Point(12, 126), Width = 436, Visible = input != null };
                form.Controls.Add(label);
                form.Controls.Add(box);
                for (int i = 0; i < buttons.Length; i++)
                {
                    var button = new Button { Text = buttons[i].text, DialogResult = buttons[i].result, Location = new Point(460 - 96 * (buttons.Length - i), 162), Width = 84 };
                    form.Controls.Add(button);
                    if (i == 0) form.AcceptButton = button;
                }
                DialogResult result = form.ShowDialog();
                return Tuple.Create(result, box.Text);
            }
        }
    }

    public class ConfirmationDialog
    {
        public DialogResult Result { get; }

        public ConfirmationDialog(string title, string text, string yes, string no, int icon, int width)
        {
            Result = PlainDialog.Show(title, text, null, (yes, DialogResult.Yes), (no, DialogResult.No)).Item1;
        }
    }

    public class ValueInputDialog
    {
        public DialogResult Result { get; }
        // the text as typed: the caller checks it
        public string Value { get; }

        public ValueInputDialog(string prompt, string value, double min, double max, bool integer, bool password, string ok, string cancel)
        {
            var answer = PlainDialog.Show(prompt, prompt, value, (ok, DialogResult.OK), (cancel, DialogResult.Cancel));
            Result = answer.Item1;
            Value = answer.Item2;
        }
    }
}
