/*
 * UA holds one pending message that the next alert shows in a message box owned by the form, with
 * the form's title as the caption. The message stays until Format replaces it, so two alerts in a
 * row repeat it. SharedStrings asks StringManager for each common dialog text by a numbered id,
 * with the English text as the default.
 */
using System;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// A dialog's user alerts: Format sets the message that the next alert shows, in a message box
    /// over the dialog.
    /// </summary>
    public class UA
    {
        private readonly Form mOwner;
        private String mMessage = "";

        public UA(Form owner)
        {
            this.mOwner = owner;
        }

        public void Format(String text, params Object[] args)
        {
            // Without args the text is used as is. This way braces in plain text, such as an
            // exception message passed alone, never reach String.Format.
            this.mMessage = args.Length == 0 ? text : String.Format(text, args);
        }

        private DialogResult Show(MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(this.mOwner, this.mMessage, this.mOwner.Text, buttons, icon);
        }

        public void ReportException()
        {
            this.Show(MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ConfirmOK()
        {
            this.Show(MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public Boolean ConfirmYesNo()
        {
            // Only Yes gives true.
            return this.Show(MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }

    /// <summary>
    /// The texts that all dialogs share.
    /// </summary>
    public static class SharedStrings
    {
        public static String DialogOK
        {
            get { return StringManager.Get(typeof(SharedStrings), 1, "OK"); }
        }

        public static String DialogCancel
        {
            get { return StringManager.Get(typeof(SharedStrings), 2, "Cancel"); }
        }

        public static String DialogClose
        {
            get { return StringManager.Get(typeof(SharedStrings), 3, "Close"); }
        }

        public static String DialogCreate
        {
            get { return StringManager.Get(typeof(SharedStrings), 4, "Create"); }
        }

        public static String NotAFullPath
        {
            // {0} is the field's title and {1} the text the user entered.
            get { return StringManager.Get(typeof(SharedStrings), 5, "{0}: \"{1}\" is not a valid full path.\n\nEnter a full path."); }
        }

        public static String ReplaceFile
        {
            // {0} is the field's title and {1} the existing file's path as shown to the user.
            get { return StringManager.Get(typeof(SharedStrings), 6, "{0}: The file \"{1}\" already exists.\n\nDo you want to replace it?"); }
        }
    }
}
