// Stand-in for WPF's System.Windows.MessageBox, which does not run under Mono. It holds only the
// members that CopySamples calls, and shows the message by writing its caption and text to the console.

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK
    }

    public enum MessageBoxImage
    {
        Warning
    }

    public static class MessageBox
    {
        /// <summary>
        /// Write the caption and the text to the console.
        /// </summary>
        public static void Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine("{0}: {1}", caption, messageBoxText);
        }
    }
}
