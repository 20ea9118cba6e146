/*
 * Translates a few special keys into the bytes a remote terminal expects. TerminalInputMapper
 * returns a TerminalInput holding the data to send, a status message and whether the command box
 * should be cleared, or null for keys it does not map.
 */
using System.Windows.Forms;

namespace c_shell
{
    public sealed class TerminalInput
    {
        public TerminalInput(string data, string statusText, bool clearCommandBox)
        {
            Data = data;
            StatusText = statusText;
            ClearCommandBox = clearCommandBox;
        }

        public string Data { get; private set; }
        public string StatusText { get; private set; }
        public bool ClearCommandBox { get; private set; }
    }

    public static class TerminalInputMapper
    {
        public static TerminalInput MapSpecialKey(KeyEventArgs e)
        {
            // A missing event returns null. Control combinations are tested first: Ctrl+C, Ctrl+D
            // and Ctrl+L become the single control characters 0x03, 0x04 and 0x0C and, like Enter,
            // clear the command box.
            if (e == null) return null;

            // Bewusst begrenztes Terminal-Minimum fuer bekannte Tasten.

            if (e.Control && e.KeyCode == Keys.C) return new TerminalInput("\u0003", "Ctrl+C gesendet", true);
            if (e.Control && e.KeyCode == Keys.D) return new TerminalInput("\u0004", "Ctrl+D gesendet", true);
            if (e.Control && e.KeyCode == Keys.L) return new TerminalInput("\u000C", "Ctrl+L gesendet", true);

            // Modifiers are not checked in the switch, so Ctrl+Up or Shift+Tab send the same
            // sequences as the plain keys.
            switch (e.KeyCode)
            {
                case Keys.Return:
                    return new TerminalInput("\r", "Enter gesendet", true);
                // Backspace sends DEL (0x7F), not 0x08.
                case Keys.Back:
                    return new TerminalInput("\u007F", "Backspace gesendet", false);
                case Keys.Tab:
                    return new TerminalInput("\t", "Tab gesendet", false);
                case Keys.Escape:
                    return new TerminalInput("\u001B", "Escape gesendet", false);
                // Arrow, Home and End keys send ANSI escape sequences of the form ESC [ followed
                // by a letter. Delete, PageUp and PageDown use the ESC [ n ~ form.
                case Keys.Up:
                    return new TerminalInput("\u001B[A", "Pfeil hoch gesendet", false);
                case Keys.Down:
                    return new TerminalInput("\u001B[B", "Pfeil runter gesendet", false);
                case Keys.Right:
                    return new TerminalInput("\u001B[C", "Pfeil rechts gesendet", false);
                case Keys.Left:
                    return new TerminalInput("\u001B[D", "Pfeil links gesendet", false);
                case Keys.Home:
                    return new TerminalInput("\u001B[H", "Home gesendet", false);
                case Keys.End:
                    return new TerminalInput("\u001B[F", "Ende gesendet", false);
                case Keys.Delete:
                    return new TerminalInput("\u001B[3~", "Delete gesendet", false);
                case Keys.PageUp:
                    return new TerminalInput("\u001B[5~", "PageUp gesendet", false);
                case Keys.PageDown:
                    return new TerminalInput("\u001B[6~", "PageDown gesendet", false);
                default:
                    return null;
            }
        }
    }
}
