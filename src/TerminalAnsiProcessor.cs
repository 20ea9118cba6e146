/*
 * Turns one chunk of raw SSH output into plain text by walking it character by character.
 * Printable characters are copied, line feeds become Environment.NewLine, and carriage returns and
 * other control characters are dropped. ESC starts a sequence that ConsumeEscapeSequence skips,
 * passing complete CSI sequences on to HandleCsiSequence. Clear-screen forms and form feed call
 * clearTerminal and drop the text built so far, backspace calls applyBackspace with that text, and
 * no state is kept between chunks.
 */
using System;
using System.Text;

namespace c_shell
{
    /// <summary>
    /// Removes terminal control sequences that RichTextBox cannot render as a real SSH terminal.
    ///
    /// This is intentionally a lightweight ANSI stripper. It removes common
    /// color/title/cursor/erase-line escape sequences and turns clear-screen commands
    /// into the terminal clear operation so output like `clear` does not show raw ^[,
    /// [H... in the output.
    ///
    /// It is not a full VT100/xterm emulator.
    /// </summary>
    public static class TerminalAnsiProcessor
    {
        /// <summary>
        /// Null or empty input returns an empty string without calling either callback.
        /// </summary>
        public static string Normalize(string text, Action clearTerminal, Action<StringBuilder> applyBackspace)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            return Process(text, clearTerminal, applyBackspace);
        }

        private static string Process(string text, Action clearTerminal, Action<StringBuilder> applyBackspace)
        {
            StringBuilder output = new StringBuilder(text.Length);
            // A clear also drops the text built so far in this chunk, so it does not reappear
            // after the clear.
            Action clearScreen = clearTerminal;
            if (clearScreen != null) clearTerminal = delegate { output.Clear(); clearScreen(); };

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                if (ch == 12) // form feed / Ctrl+L style clear
                {
                    Clear(clearTerminal);
                    continue;
                }

                // applyBackspace receives the builder itself, so it can edit text produced earlier
                // in this chunk; without a callback the backspace is simply dropped.
                if (ch == 8) // backspace
                {
                    if (applyBackspace != null)
                        applyBackspace(output);
                    continue;
                }

                // Dropping CR while mapping LF to Environment.NewLine makes both CR LF and a bare
                // LF produce one line break, and a bare CR produce none.
                if (ch == '\r')
                    continue;

                if (ch == 27) // ESC
                {
                    // The returned index is the last character of the sequence, and the loop's i++
                    // resumes right after it.
                    i = ConsumeEscapeSequence(text, i, clearTerminal);
                    continue;
                }

                if (ch == '\n')
                {
                    output.Append(Environment.NewLine);
                    continue;
                }

                // Tabs also land here because char.IsControl is true for them, so they are
                // removed.
                if (char.IsControl(ch))
                    continue;

                output.Append(ch);
            }

            return output.ToString();
        }

        /// <summary>
        /// Returns the index of the last character that belongs to the sequence. An ESC at the very
        /// end returns escIndex and drops only the ESC; an unrecognised two-character form such as
        /// ESC 7 returns escIndex + 1 and drops ESC and the next character.
        /// </summary>
        private static int ConsumeEscapeSequence(string text, int escIndex, Action clearTerminal)
        {
            if (escIndex + 1 >= text.Length)
                return escIndex;

            char next = text[escIndex + 1];

            // CSI sequence: ESC [ ...final-byte
            if (next == '[')
            {
                // Skips parameter and intermediate bytes until a final byte between @ and ~. For
                // ESC [ 1 ; 3 1 m, j stops at m, parameters is "1;31", and the colour code
                // disappears.
                int j = escIndex + 2;
                while (j < text.Length)
                {
                    char c = text[j];
                    if (c >= '@' && c <= '~')
                        break;
                    j++;
                }

                if (j < text.Length)
                {
                    string parameters = text.Substring(escIndex + 2, Math.Max(0, j - escIndex - 2));
                    char finalChar = text[j];
                    HandleCsiSequence(parameters, finalChar, clearTerminal);
                    return j;
                }

                // Without a final byte, the rest of the chunk is treated as part of the sequence
                // and dropped.
                return text.Length - 1;
            }

            // OSC sequence: ESC ] ... BEL or ESC \
            if (next == ']')
            {
                // An OSC such as a window title ends at BEL or at the two-character ESC backslash
                // terminator; the returned index points at the BEL or at the backslash.
                for (int j = escIndex + 2; j < text.Length; j++)
                {
                    if (text[j] == 7) // BEL
                        return j;
                    if (text[j] == 27 && j + 1 < text.Length && text[j + 1] == '\\')
                        return j + 1;
                }

                // An unterminated OSC also consumes the rest of the chunk.
                return text.Length - 1;
            }

            // ESC c is the classic full terminal reset/clear.
            if (next == 'c')
                Clear(clearTerminal);

            return escIndex + 1;
        }

        /// <summary>
        /// The parameter must equal "2" or "3" exactly, so ESC [ J, ESC [ 0 J and ESC [ 1 J leave
        /// the display alone. Every other final byte, including m for colours, is removed without
        /// any effect.
        /// </summary>
        private static void HandleCsiSequence(string parameter, char finalChar, Action clearTerminal)
        {
            // CSI J is erase display. Common modes: 2 clears the whole visible screen,
            // 3 clears scrollback. In this text surface both behave like a full clear.
            if (finalChar == 'J')
            {
                if (parameter == "2" || parameter == "3")
                    Clear(clearTerminal);
                return;
            }

            // CSI H is cursor home. Ubuntu's clear usually emits CSI H + CSI 2J.
            if (finalChar == 'H' || finalChar == 'f')
                return;

            // CSI K erases to end of line. Nothing is emitted in this simplified mode.
            if (finalChar == 'K')
                return;
        }

        /// <summary>
        /// With a null callback, clears do nothing, yet the sequence is still removed from the
        /// text.
        /// </summary>
        private static void Clear(Action clearTerminal)
        {
            if (clearTerminal != null)
                clearTerminal();
        }
    }
}
