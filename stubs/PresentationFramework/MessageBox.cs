// Stand-in for WPF's PresentationFramework, which Mono lacks: only the MessageBox.Show(string) that ZipHelper calls.
// It writes the text to standard error and returns. The tests use it; the program builds against the real WPF.
using System;

namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0
    }

    public sealed class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
            return MessageBoxResult.None;
        }
    }
}
