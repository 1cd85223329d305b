// The UI library's one short example: each control on one window, in the customer's theme.
using RemoteSupport.Shared;
using RemoteSupport.UI;

static class Example
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var t = Theme.FromBranding(Branding.Load(), AppSurface.Customer);
        var form = new Form { Text = "RemoteSupport.UI", ClientSize = new Size(420, 560), BackColor = t.Mist };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), WrapContents = false };
        var input = new InputBox(t) { Width = 360, Value = "Ada Lovelace" };
        var number = new NumberBox(t, 1, 30, 5) { Width = 120 };
        input.NextField(number.Box);
        var slider = new RoundSlider(t) { Width = 360, Minimum = 0, Maximum = 100, Value = 40 };
        var progress = new RoundProgress(t) { Width = 360, Height = 14, Value = 40 };
        slider.ValueChanged += (_, _) => progress.Value = slider.Value;
        var list = new ListView { Width = 360, Height = 90 }.Themed(t);
        list.Columns.Add("Device", 200);
        list.Columns.Add("Status", 100);
        list.Items.Add(new ListViewItem(new[] { "Front desk PC", "Online" }));
        var menu = new ContextMenuStrip().Themed(t);
        menu.Items.Add("Mute sounds", null, (_, _) => Sounds.Muted = !Sounds.Muted);
        menu.Items.Add("Ding", null, (_, _) => Sounds.Ding());
        list.ContextMenuStrip = menu;
        flow.Controls.AddRange(new Control[]
        {
            new SectionTitle(t, "Your details", t.Purple) { Width = 360 }, input, number,
            new RoundCheck(t) { Text = "Allow unattended access", Checked = true },
            new DateBox(t) { Width = 360 }, new TimeBox(t) { Width = 120 },
            slider, progress, list,
        });
        form.Controls.Add(flow);
        Application.Run(form);
    }
}
