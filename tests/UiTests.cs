using System.Reflection;
using RemoteSupport.Shared;
using RemoteSupport.UI;
using Xunit;

namespace RemoteSupport.Tests;

/// The UI library's controls, driven as a person would: keys, values, the saved mute.
[Collection("Windows")]
public class UiTests
{
    private static readonly Theme T = Theme.FromBranding(new Branding(), AppSurface.Customer);

    internal static void Press(Control c, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(c, new object[] { new KeyEventArgs(key) });

    [Fact]
    public void InputBoxHoldsItsValueAndEnterMovesOn()
    {
        using var form = new Form();
        var first = new InputBox(T) { Value = "Ada" };
        var next = new InputBox(T, password: true);
        form.Controls.Add(first);
        form.Controls.Add(next);
        form.Show();
        first.NextField(next.Box);
        first.Box.Focus();

        Press(first.Box, Keys.Enter);

        Assert.Equal("Ada", first.Box.Text);
        Assert.True(next.Box.UseSystemPasswordChar);
        Assert.Same(next.Box, form.ActiveControl);
    }

    [Fact]
    public void NumberBoxKeepsToItsRange()
    {
        var box = new NumberBox(T, 1, 30, 50);
        Assert.Equal(30, box.Value);
        Press(box.Box, Keys.Up);
        Assert.Equal("30", box.Box.Text);
        box.Box.Text = "0042";
        Assert.Equal(30, box.Value);
        box.Box.Text = "";
        Assert.Equal(1, box.Value);
        box.Value = 7;
        Press(box.Box, Keys.Down);
        Assert.Equal(6, box.Value);
    }

    [Fact]
    public void RoundCheckPaintsTheAccentWhenTicked()
    {
        var check = new RoundCheck(T) { Text = "Allow", AutoSize = false, Size = new Size(120, 30) };
        Color Fill()
        {
            using var bmp = new Bitmap(check.Width, check.Height);
            check.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            return bmp.GetPixel(11, 18);   // inside the box, clear of the tick
        }
        Assert.NotEqual(T.Accent.ToArgb(), Fill().ToArgb());
        check.Checked = true;
        Assert.Equal(T.Accent.ToArgb(), Fill().ToArgb());
    }

    [Fact]
    public void DateBoxStepsADayAndTheCalendarPicksOne()
    {
        var date = new DateBox(T) { Value = new DateTime(2026, 1, 31) };
        int changed = 0;
        date.ValueChanged += (_, _) => changed++;
        Press(date, Keys.Up);
        Assert.Equal(new DateTime(2026, 2, 1), date.Value);
        Assert.Equal(1, changed);

        var calendar = new CalendarView(T, new DateTime(2026, 1, 31));
        DateTime? picked = null;
        calendar.Picked += d => picked = d;
        Press(calendar, Keys.Right);
        Press(calendar, Keys.Down);
        Press(calendar, Keys.Enter);
        Assert.Equal(new DateTime(2026, 2, 8), picked);
    }

    [Fact]
    public void TimeBoxOffersStepsAndInsertsOddTimes()
    {
        using var form = new Form();
        var time = new TimeBox(T, 30);
        form.Controls.Add(time);
        Assert.Equal(48, time.Items.Count);
        Assert.Equal(new TimeSpan(9, 0, 0), time.Value.TimeOfDay);
        time.Value = DateTime.Today.AddHours(9).AddMinutes(10);
        Assert.Equal(49, time.Items.Count);
        Assert.Equal("09:10", time.Items[19].ToString());
        Assert.Equal(19, time.SelectedIndex);
    }

    [Fact]
    public void RoundSliderMovesWithKeys()
    {
        var slider = new RoundSlider(T) { Minimum = 0, Maximum = 100, Value = 50 };
        Press(slider, Keys.Right);
        Assert.Equal(51, slider.Value);
        Press(slider, Keys.PageDown);
        Assert.Equal(46, slider.Value);
        Press(slider, Keys.End);
        Press(slider, Keys.Up);
        Assert.Equal(100, slider.Value);

        // The bar the example's slider drives stays within a lowered maximum.
        var progress = new RoundProgress(T) { Value = 80 };
        progress.Maximum = 50;
        Assert.Equal(50, progress.Value);
    }

    [Fact]
    public void SoundsMuteIsSavedAndReadBack()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSupport", "sounds.json");
        var cached = typeof(Sounds).GetField("_muted", BindingFlags.Static | BindingFlags.NonPublic)!;
        var was = Sounds.Muted;
        try
        {
            Sounds.Muted = true;
            cached.SetValue(null, null);                 // as the next start of the program
            Assert.True(Sounds.Muted);
            Assert.Contains("true", File.ReadAllText(file));
            var played = new List<string>();
            Sounds.Played += played.Add;
            Sounds.Ding();
            Sounds.Muted = false;
            Sounds.Played -= played.Add;
            Assert.Empty(played);
        }
        finally { Sounds.Muted = was; }
    }

    [Fact]
    public void MenusAndTheirSubMenusAreThemed()
    {
        var menu = new ContextMenuStrip().Themed(T);
        var more = new ToolStripMenuItem("More");
        more.DropDownItems.Add("Inner");
        menu.Items.Add(more);
        Assert.IsType<ThemedMenuRenderer>(menu.Renderer);
        Assert.Equal(T.Surface, menu.BackColor);

        typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(menu, new object[] { new System.ComponentModel.CancelEventArgs() });
        Assert.IsType<ThemedMenuRenderer>(more.DropDown.Renderer);
    }
}
