/*
 * Trims a RichTextBox to its newest lines once it exceeds a configured count, replacing the whole
 * text in one assignment.
 */
using System;
using System.Windows.Forms;

namespace c_shell
{
    /// <summary>
    /// Limits visible terminal history so repeatedly typing commands cannot grow the RichTextBox indefinitely.
    ///
    /// RichTextBox reparses/reformats very large documents in progressively slower ways.
    /// This limiter keeps the document bounded and moves the caret to the end after a trim.
    /// </summary>
    public static class TerminalBufferLimiter
    {
        public static void TrimToMaxLines(RichTextBox box, int maxLines)
        {
            if (box == null || box.IsDisposed)
                return;

            // Values below 1000, including zero and negatives, fall back to 50000; 1000 is also
            // the lowest value the options dialog allows.
            if (maxLines < 1000)
                maxLines = 50000;

            string[] lines = box.Lines;
            if (lines == null || lines.Length <= maxLines)
                return;

            // Keeps 500 lines below the limit so that trimming does not rerun on every new line.
            // With a limit of 50000 and 50001 lines, keepFrom is 49500 and startLine is 501; at
            // the minimum limit of 1000, keepFrom stays 1000.
            int keepFrom = Math.Max(1000, maxLines - 500);
            int startLine = Math.Max(0, lines.Length - keepFrom);
            string trimmed = string.Join(Environment.NewLine, lines, startLine, lines.Length - startLine);

            box.SuspendLayout();
            try
            {
                box.Text = trimmed;
                // Puts the caret at the end with nothing selected once the text has been replaced.
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
            }
            finally
            {
                box.ResumeLayout();
            }
        }
    }
}
