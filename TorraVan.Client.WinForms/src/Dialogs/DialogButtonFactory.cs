/*
 * Builds the shared OK/Cancel button strip and hands both buttons back through out parameters so
 * the dialog can wire them as accept and cancel buttons.
 */
namespace TorraVan.Client.WinForms.Dialogs;

internal static class DialogButtonFactory
{
    public static FlowLayoutPanel Create(out Button okButton, out Button cancelButton)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Top
        };

        okButton = new Button
        {
            Text = "确定(&O)",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            AccessibleName = "确定"
        };

        cancelButton = new Button
        {
            Text = "取消(&C)",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            AccessibleName = "取消",
            Margin = new Padding(8, 0, 0, 0)
        };

        panel.Controls.Add(okButton);
        panel.Controls.Add(cancelButton);
        return panel;
    }
}
