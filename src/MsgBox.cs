using System.Windows.Forms;

namespace OnePortViewer
{
    /// <summary>
    /// The program's message box.
    /// </summary>
    public static class MsgBox
    {
        public static void Show(string text)
        {
            MessageBox.Show(text, "OnePortViewer");
        }
    }
}
