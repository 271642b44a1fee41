using Avalonia.Controls;
using Avalonia.Threading;
using System.IO;
using System.Text;

namespace QuaviRa.Launcher
{
    public class TextBoxOutputter : TextWriter
    {
        TextBlock textBox = null;

        StreamWriter streamWriter;

        public TextBoxOutputter(TextBlock output)
        {
            textBox = output;
            var logFileStream = new FileStream($"./wou.log", FileMode.Append);
            streamWriter = new StreamWriter(logFileStream)
            {
                AutoFlush = true
            };
        }

        public override void Write(char value)
        {
            base.Write(value);
            streamWriter?.Write(value);
            Dispatcher.UIThread.Post(() =>
            {
                textBox.Text += value;
            });
        }
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
