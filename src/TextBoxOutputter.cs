/*
 * Mirrors every character written through this TextWriter both to an append-mode log file in the
 * working directory and to an Avalonia TextBlock.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System.IO;
using System.Text;

namespace QuaviRa.Launcher
{
    public class TextBoxOutputter : TextWriter
    {
        TextBlock textBlock = null;

        StreamWriter streamWriter;

        public TextBoxOutputter(TextBlock output)
        {
            textBlock = output;
            // The log file is opened for append in the current directory and held for the writer's
            // lifetime. AutoFlush pushes each character to disk immediately.
            var logFileStream = new FileStream("./wou.log", FileMode.Append);
            streamWriter = new StreamWriter(logFileStream)
            {
                AutoFlush = true
            };
        }

        /// <summary>
        /// TextWriter's other Write overloads funnel into Write(char) by default, so this single
        /// override captures all output.
        /// </summary>
        public override void Write(char value)
        {
            base.Write(value);
            streamWriter?.Write(value);
            // Controls may only be changed on the UI thread, so the append is posted there and
            // runs later.
            Dispatcher.UIThread.Post(() =>
            {
                textBlock.Text += value;
            });
        }
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
