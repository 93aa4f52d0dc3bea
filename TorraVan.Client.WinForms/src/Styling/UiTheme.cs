/*
 * Holds the client's shared visual theme: one colour palette, one font factory, and helpers that
 * restyle WinForms controls in place. Forms call ApplyWindow, and controls are passed to the
 * matching Style method after they are created. CreateCard returns a docked panel whose own paint
 * routine draws a one-pixel Border outline. Every helper reads the same static colours, so
 * changing a colour here restyles all controls that go through these methods.
 */
namespace TorraVan.Client.WinForms.Styling;

internal static class UiTheme
{
    public static readonly Color AppBackground = Color.FromArgb(242, 245, 249);
    public static readonly Color Surface = Color.FromArgb(255, 255, 255);
    public static readonly Color SurfaceMuted = Color.FromArgb(248, 250, 252);
    public static readonly Color SurfaceWarm = Color.FromArgb(255, 248, 241);
    public static readonly Color Border = Color.FromArgb(218, 226, 237);
    public static readonly Color BorderStrong = Color.FromArgb(193, 205, 221);
    public static readonly Color Primary = Color.FromArgb(32, 99, 155);
    public static readonly Color PrimaryHover = Color.FromArgb(24, 84, 134);
    public static readonly Color Accent = Color.FromArgb(241, 138, 72);
    public static readonly Color TextPrimary = Color.FromArgb(28, 40, 56);
    public static readonly Color TextSecondary = Color.FromArgb(93, 108, 128);
    public static readonly Color TextMuted = Color.FromArgb(120, 132, 149);
    public static readonly Color Selection = Color.FromArgb(230, 241, 250);
    public static readonly Color SelectionBorder = Color.FromArgb(169, 205, 232);

    /// <summary>
    /// Each call builds a new Font object. Sizes are in points, with 9.5 as the default.
    /// </summary>
    public static Font DefaultFont(float size = 9.5f, FontStyle style = FontStyle.Regular) =>
        new("Microsoft YaHei UI", size, style, GraphicsUnit.Point);

    public static void ApplyWindow(Form form, string title)
    {
        form.Text = title;
        form.BackColor = AppBackground;
        form.ForeColor = TextPrimary;
        form.Font = DefaultFont();
    }

    /// <summary>
    /// The return type is Panel, but the object is a SurfacePanel, which draws a border. It fills
    /// its parent with no margin, and the background falls back to Surface when no colour is given.
    /// </summary>
    public static Panel CreateCard(Padding padding, Color? color = null)
    {
        return new SurfacePanel
        {
            BackColor = color ?? Surface,
            Padding = padding,
            Margin = Padding.Empty,
            Dock = DockStyle.Fill
        };
    }

    public static void StyleMenu(MenuStrip menuStrip)
    {
        menuStrip.BackColor = Surface;
        menuStrip.ForeColor = TextPrimary;
        menuStrip.RenderMode = ToolStripRenderMode.System;
        menuStrip.Padding = new Padding(10, 6, 10, 6);
    }

    public static void StyleStatusStrip(StatusStrip statusStrip)
    {
        statusStrip.BackColor = Surface;
        statusStrip.ForeColor = TextSecondary;
        statusStrip.SizingGrip = false;
    }

    public static void StyleInput(TextBox textBox)
    {
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = Surface;
        textBox.ForeColor = TextPrimary;
        textBox.Font = DefaultFont(10f);
    }

    public static void StyleInput(ComboBox comboBox)
    {
        comboBox.FlatStyle = FlatStyle.Flat;
        comboBox.BackColor = Surface;
        comboBox.ForeColor = TextPrimary;
        comboBox.Font = DefaultFont(10f);
        // IntegralHeight is turned off so the list height is not snapped to whole item rows.
        comboBox.IntegralHeight = false;
        comboBox.Height = 34;
    }

    public static void StyleList(ListBox listBox)
    {
        listBox.BackColor = Surface;
        listBox.ForeColor = TextPrimary;
        listBox.BorderStyle = BorderStyle.None;
        listBox.Font = DefaultFont(10f);
        // Item drawing is left to a DrawItem handler, and each row is a fixed 52 pixels tall.
        listBox.DrawMode = DrawMode.OwnerDrawFixed;
        listBox.ItemHeight = 52;
    }

    /// <summary>
    /// The emphasize flag only has an effect when primary is true. Primary with emphasize uses
    /// Accent for the background and border, primary alone uses Primary, and a non-primary button
    /// uses Surface with a BorderStrong border.
    /// </summary>
    public static void StyleButton(Button button, bool primary = false, bool emphasize = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseDownBackColor = primary ? PrimaryHover : SurfaceMuted;
        // Hovering a non-primary button shows a fixed light tint that is not part of the palette
        // fields.
        button.FlatAppearance.MouseOverBackColor = primary ? PrimaryHover : Color.FromArgb(245, 248, 252);
        button.UseVisualStyleBackColor = false;
        button.Font = DefaultFont(9.5f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;

        if (primary)
        {
            button.BackColor = emphasize ? Accent : Primary;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = emphasize ? Accent : Primary;
            return;
        }

        button.BackColor = Surface;
        button.ForeColor = TextPrimary;
        button.FlatAppearance.BorderColor = BorderStrong;
    }

    private sealed class SurfacePanel : Panel
    {
        public SurfacePanel()
        {
            // Double buffering stops the repaint from flickering when the panel is resized.
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(Border);
            var rect = ClientRectangle;
            // DrawRectangle covers width+1 by height+1 pixels. For a 200x100 client area the
            // rectangle becomes 199x99, so the outline lands on pixels 0 to 199 and stays visible.
            rect.Width -= 1;
            rect.Height -= 1;
            // A panel one pixel wide or high, or collapsed to zero, gets no outline.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawRectangle(pen, rect);
        }
    }
}
