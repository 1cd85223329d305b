/*
 * Shows a borderless, always-on-top bar near the top of one screen, with a prompt and Take and
 * Cancel buttons. When shown as a dialog, Take or Enter returns OK, and Cancel or Escape returns
 * Cancel. All layout is worked out once in the constructor from measured text, and OnPaint draws
 * an accent border around the bar.
 */
using System.Drawing;
using RemoteSupport.UI;
using WinForms = System.Windows.Forms;

namespace RemoteSupport.Client;

/// <summary>
/// The bar across the top of the screen while a new picture is being taken.
/// </summary>
public sealed class PictureBar : WinForms.Form
{
    /// <summary>
    /// Kept for the border colour in OnPaint.
    /// </summary>
    private readonly Theme _t;

    public PictureBar(Theme t, WinForms.Screen on)
    {
        _t = t;
        FormBorderStyle = WinForms.FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = WinForms.FormStartPosition.Manual;
        Font = t.Body;
        BackColor = t.CardBg;
        Text = "Take a new picture";
        Padding = new WinForms.Padding(16, 12, 12, 12);

        var lead = new WinForms.Label
        {
            Text = "Bring up what you want us to see, then press Take the picture.",
            AutoSize = false,
            Font = t.BodyBold,
            ForeColor = t.Ink,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
        };
        int btnH = WinForms.TextRenderer.MeasureText("Ag", t.ButtonFont).Height + 20;
        var take = new RoundButton(t, BtnStyle.Accent)
        {
            Text = "Take the picture",
            Size = new Size(WinForms.TextRenderer.MeasureText("Take the picture", t.ButtonFont).Width + 48, btnH),
        };
        var cancel = new RoundButton(t, BtnStyle.Ghost)
        {
            Text = "Cancel",
            Size = new Size(WinForms.TextRenderer.MeasureText("Cancel", t.ButtonFont).Width + 48, btnH),
            DialogResult = WinForms.DialogResult.Cancel,
        };
        // Setting DialogResult ends a modal showing; Cancel does the same through its own
        // DialogResult.
        take.Click += (_, _) => DialogResult = WinForms.DialogResult.OK;
        Controls.Add(lead);
        Controls.Add(take);
        Controls.Add(cancel);
        AcceptButton = take;
        CancelButton = cancel;

        // Sized to the text, which wraps only where it would not fit the screen's working area.
        var work = on.WorkingArea;
        int after = take.Width + 10 + cancel.Width;
        // The widest the text may be is the working width less a 40 px margin, padding, the 16 px
        // gap and the buttons, with a floor of 120. For example, 1920 − 40 − 28 − 16 − 260 = 1576.
        int most = Math.Max(120, work.Width - 40 - Padding.Horizontal - 16 - after);
        var said = WinForms.TextRenderer.MeasureText(lead.Text, lead.Font,
            new Size(most, int.MaxValue), WinForms.TextFormatFlags.WordBreak);
        // Adds 4 px of slack, but never goes past the limit.
        int textW = Math.Min(said.Width + 4, most);
        // At least the button height, so the buttons always fit.
        int textH = Math.Max(btnH, said.Height + 4);

        ClientSize = new Size(Padding.Horizontal + textW + 16 + after, Padding.Vertical + textH);
        lead.SetBounds(Padding.Left, Padding.Top, textW, textH);
        // Buttons are centred vertically against the text block.
        take.Location = new Point(lead.Right + 16, Padding.Top + (textH - btnH) / 2);
        cancel.Location = new Point(take.Right + 10, take.Top);

        // Centred across the working area and 12 px below its top edge.
        Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + 12);
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(_t.Accent, 2f);
        // Inset by 1 px and shrunk by 2 so the 2 px pen stays inside the client area.
        e.Graphics.DrawRectangle(pen, 1, 1, ClientSize.Width - 2, ClientSize.Height - 2);
    }
}
