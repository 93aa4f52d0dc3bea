using System.Runtime.InteropServices;

namespace TorraVan.Client.WinForms;

/// <summary>
/// net48's TextBox has no PlaceholderText; this sets the same hint as the native cue banner once the
/// handle exists. Where the native call is missing (Mono), the box simply shows no hint.
/// </summary>
internal static class TextBoxPlaceholder
{
    private const int EmSetCueBanner = 0x1501;

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            set
            {
                if (textBox.IsHandleCreated)
                {
                    ApplyCueBanner(textBox, value);
                }
                else
                {
                    textBox.HandleCreated += (_, _) => ApplyCueBanner(textBox, value);
                }
            }
        }
    }

    private static void ApplyCueBanner(TextBox textBox, string text)
    {
        try
        {
            SendMessage(textBox.Handle, EmSetCueBanner, new IntPtr(1), text);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
