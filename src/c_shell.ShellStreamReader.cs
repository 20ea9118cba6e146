/*
 * Turns the output of an SSH.NET ShellStream into text events for the terminal. Start subscribes
 * to the stream's DataReceived event and then passes on whatever was already buffered. Each later
 * chunk is decoded and raised as TextReceived, and read failures are raised as ErrorReceived
 * messages instead of escaping the callback. Stop unsubscribes and emits any characters the
 * decoder still holds, and Dispose calls Stop and drops the stream reference.
 */
using System;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace c_shell
{
    public sealed class ShellStreamReader : IDisposable
    {
        private ShellStream shellStream;
        private bool running;
        /// <summary>
        /// There is no byte-order mark and no throw on invalid input, so malformed UTF-8 bytes
        /// decode to replacement characters instead of raising an exception.
        /// </summary>
        private readonly System.Text.Encoding encoding = new System.Text.UTF8Encoding(false, false);
        /// <summary>
        /// One Decoder serves the whole session because it carries state between chunks. A
        /// multi-byte character split across two DataReceived events is held back and completed by
        /// the next one.
        /// </summary>
        private readonly System.Text.Decoder decoder;

        public event Action<string> TextReceived;
        public event Action<string> ErrorReceived;

        public ShellStreamReader(ShellStream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            this.shellStream = stream;
            this.decoder = encoding.GetDecoder();
        }

        public void Start()
        {
            // The running flag keeps a second Start from attaching the handler twice. After
            // Dispose the stream is null and Start does nothing.
            if (shellStream == null || running) return;
            running = true;

            shellStream.DataReceived += OnShellStreamDataReceived;

            // The handler is attached before the buffered data is read, so chunks arriving in
            // between are not left unreported.
            DrainShellStreamOnce();
        }

        public void Stop()
        {
            if (shellStream == null)
            {
                running = false;
                return;
            }

            try
            {
                shellStream.DataReceived -= OnShellStreamDataReceived;
                // The decoder is flushed after unsubscribing, so no new chunk can mix into the
                // final bytes it emits.
                FlushDecoder();
            }
            catch { }

            running = false;
        }

        private void OnShellStreamDataReceived(object sender, Renci.SshNet.Common.ShellDataEventArgs e)
        {
            try
            {
                // A callback already in flight when Stop runs is dropped here.
                if (!running) return;
                string text = null;

                // Raw bytes are preferred and go through the stateful decoder. The Line text is
                // used only when the event carries no bytes.
                if (e != null && e.Data != null && e.Data.Length > 0)
                {
                    text = DecodeBytes(e.Data, false);
                }
                else if (e != null && !String.IsNullOrEmpty(e.Line))
                {
                    text = e.Line;
                }

                if (!String.IsNullOrEmpty(text))
                {
                    // The handler is copied to a local first, so an unsubscribe on another thread
                    // between the null check and the call cannot cause a NullReferenceException.
                    Action<string> handler = TextReceived;
                    if (handler != null) handler(text);
                }
            }
            catch (ObjectDisposedException)
            {
                // Beim regulaeren Verbindungsende kann ein gerade laufender Callback
                // noch einmal ankommen. Das ist kein Benutzerfehler.
            }
            catch (Exception ex)
            {
                Action<string> handler = ErrorReceived;
                if (handler != null) handler("ShellStream-Lesefehler: " + ex.Message);
            }
        }

        private string DecodeBytes(byte[] bytes, bool flush)
        {
            if (bytes == null || (bytes.Length == 0 && !flush)) return String.Empty;

            // For example, a chunk ending in the first byte of a two-byte character gets no char
            // for that byte, so the byte stays in the decoder and is emitted with the next chunk.
            // With flush true, leftover bytes are emitted now.
            // GetCharCount leaves the decoder as it is, so GetChars runs even for no chars.
            int count = decoder.GetCharCount(bytes, 0, bytes.Length, flush);

            char[] chars = new char[count];
            int decoded = decoder.GetChars(bytes, 0, bytes.Length, chars, 0, flush);
            return new String(chars, 0, decoded);
        }

        /// <summary>
        /// Only Stop calls this. Passing an empty array with flush true forces out whatever partial
        /// sequence the decoder still holds.
        /// </summary>
        private void FlushDecoder()
        {
            try
            {
                byte[] empty = new byte[0];
                string tail = DecodeBytes(empty, true);
                if (!String.IsNullOrEmpty(tail))
                {
                    Action<string> handler = TextReceived;
                    if (handler != null) handler(tail);
                }
            }
            catch { }
        }

        private void DrainShellStreamOnce()
        {
            try
            {
                if (shellStream == null) return;

                while (shellStream != null && shellStream.DataAvailable)
                {
                    // An empty read ends the loop even if DataAvailable stays true, so the drain
                    // cannot spin forever.
                    string text = shellStream.Read();
                    if (String.IsNullOrEmpty(text)) break;

                    Action<string> handler = TextReceived;
                    if (handler != null) handler(text);
                }
            }
            catch (ObjectDisposedException)
            {
                // Der Shell-Stream kann beim manuellen Disconnect bereits geschlossen
                // sein, waehrend der Lesezyklus noch laeuft. Das ist erwartet.
            }
            catch (Exception ex)
            {
                Action<string> handler = ErrorReceived;
                if (handler != null) handler("ShellStream-Lesefehler: " + ex.Message);
            }
        }

        public void Dispose()
        {
            Stop();
            shellStream = null;
        }
    }
}
