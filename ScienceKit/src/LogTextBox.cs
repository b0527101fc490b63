/*
 * A multiline text box used as an append-only log. Each new line can be prefixed with the local
 * date and time. The contents can be saved by appending them to a file. newLine records whether
 * the next text starts a line, so timestamps go only at line starts. toBeCleared postpones
 * clearing after a save until the next write, so the saved text stays visible until then.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace ScienceKit
{
    public class LogTextBox : System.Windows.Forms.TextBox
    {
        /// <summary>
        /// A text box to be used as a log message display
        /// </summary>
        public LogTextBox()
        {
            InitializeComponent();
            this.Multiline = true;
            ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.Font = new System.Drawing.Font("Consolas", (float)8.25, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        }

        /// <summary>
        /// Clears the text
        /// </summary>
        public virtual void LogClear()
        {
            this.Clear();
            // After clearing, the next write starts a fresh line and so gets a timestamp again.
            newLine = true;
            toBeCleared = false;
        }

        [Description("Include date and time in log")]
        [Category("Behavior")]
        [DefaultValue(true)]
        [Browsable(true)]
        /// <summary>
        /// True (default) if the date and time should be included in the output
        /// </summary>
        public bool IncludeDateTime
        {
            get { return includeDateTime; }
            set { includeDateTime = value; }
        }

        /// <summary>
        /// Appends a text to the output (NewLine characters are allowed)
        /// </summary>
        /// <param name="text"></param>
        public virtual void LogAppendText(string text)
        {
            if (toBeCleared) LogClear();
            // The timestamp is added only when the previous call ended a line, so several
            // LogAppendText calls build one stamped line.
            if (includeDateTime && newLine) AppendText(DateTime.Now.ToString() + "  ");
            AppendText(text);
            // Update repaints at once, so messages appear even while the calling UI thread stays
            // busy.
            this.Update();
            newLine = false;
        }

        public virtual void LogAppendTextNewLine(string text)
        {
            if (toBeCleared) LogClear();
            // An empty string yields a bare blank line without a timestamp.
            if (includeDateTime && newLine && text != "") AppendText(DateTime.Now.ToString() + "  ");
            AppendText(text + Environment.NewLine);
            this.Update();
            newLine = true;
        }

        public bool IsClear
        {
            // A log waiting to be cleared after a save counts as clear.
            get { return toBeCleared || Text == null || Text == ""; }
        }

        public virtual void SaveToFile(string Filename, string Header)
        {
            if (toBeCleared) LogClear();
            try
            {
                string Lines = "";
                // An existing file keeps its content, and a separator line is placed before the
                // new text. The header is written only when a new file is created.
                if (File.Exists(Filename))
                {
                    Lines = File.ReadAllText(Filename);
                    Lines += Environment.NewLine + "--------------------" + Environment.NewLine + Environment.NewLine;
                }
                else if (!string.IsNullOrEmpty(Header))
                {
                    Lines = Header + Environment.NewLine + Environment.NewLine; 
                }
                Lines += this.Text;
                File.WriteAllText(Filename, Lines);
                // The notice is appended after writing, so it is not part of the file. The next
                // log write clears it together with the rest.
                AppendText("(Log saved to " + Filename + ")");
                toBeCleared = true;
            }
            catch (Exception ex)
            {
                // The failure is also shown in the log, then rethrown so the caller still handles
                // it.
                LogAppendTextNewLine("ERROR: " + ex.Message);
                throw;
            }
        }

        bool includeDateTime = true;
        bool newLine = true;
        bool toBeCleared = false;

        #region components and InitializeComponent
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
