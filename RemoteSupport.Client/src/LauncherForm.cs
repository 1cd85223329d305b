/*
 * Builds a fixed-size window with two side-by-side cards: one starts or opens the session, the
 * other installs or updates, signed with a name and email typed here. The constructor measures
 * each label and places it under the one before, then sizes both cards to the taller one and the
 * window to fit. The run button closes the dialog right away with Result set. The install button
 * checks the details, stores Person, runs Installer and then either turns into a Close button or
 * re-enables everything with an error in the status line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Client;

/// <summary>
/// What a run-only copy shows instead of going straight to the session screen.
/// Two ways in: start the session once and leave nothing behind,
/// or put it over an install.
/// </summary>
public sealed class LauncherForm : Form
{
    /// <summary>
    /// Cancelled is the first value, so Result stays Cancelled if the window closes without either
    /// button succeeding.
    /// </summary>
    public enum Outcome { Cancelled, RunNow, Installed, OpenRunning }

    /// <summary>
    /// Read by the caller after the dialog closes; set to RunNow or OpenRunning by the left button,
    /// or to Installed after a successful install.
    /// </summary>
    public Outcome Result { get; private set; }

    /// <summary>
    /// The name and email the install is signed with — asked here, because whoever starts the
    /// session is the person who needs it, and the install is what fixes those details in for it.
    /// </summary>
    public GivenPerson Person { get; private set; }

    /// <summary>Does the actual install; the argument says whether connecting while away is allowed.</summary>
    public Func<bool, Task<int>>? Installer { get; set; }

    private readonly Theme _t;
    private readonly Branding _brand;
    private readonly string _slug;
    private readonly RoundButton _runBtn;
    private readonly RoundButton _installBtn;
    private readonly CheckBox _unattended;
    private readonly InputBox _first, _surname, _email;
    private readonly Label _status;
    /// <summary>
    /// Details from an earlier install. They fill the boxes at start and are passed on to
    /// GivenPerson.Make with the new ones.
    /// </summary>
    private readonly GivenPerson? _before;
    /// <summary>
    /// True while an install is running. It blocks a second install, the run button and closing the
    /// window by the user.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set after a successful install. From then on the install button only closes the window.
    /// </summary>
    private bool _done;

    /// <summary>Where the installer's output is written.</summary>
    public static string InstallLog => Path.Combine(Launcher.CacheRoot, "install.log");

    /// <summary>
    /// canInstall decides whether the install controls are enabled. installed changes the wording
    /// to update. alreadyRunning turns the left card into opening the running copy.
    /// </summary>
    public LauncherForm(Branding brand, string slug, bool canInstall, bool installed, GivenPerson? before = null, bool alreadyRunning = false)
    {
        // Places ctl at the card's current height, then moves that height past it. For example,
        // with the cursor at 16, a 20-pixel label and gapAfter 8, the next control starts at 44.
        void Place(Card card, Control ctl, Func<int> y, Action<int> setY, int gapAfter)
        {
            ctl.Location = new Point(16, y());
            card.Controls.Add(ctl);
            setY(y() + (ctl.AutoSize ? ctl.PreferredSize.Height : ctl.Height) + gapAfter);
        }

        _brand = brand;
        _slug = slug;
        _before = before;
        _t = Theme.FromBranding(brand, AppSurface.Customer);
        Text = brand.ProductName;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = _t.Mist;
        Font = _t.Body;

        // Applied once the window is shown rather than here in the constructor.
        Shown += (_, _) => NativeDark.Apply(this, _t);

        // A missing or broken icon is ignored and the default one stays.
        try { var ico = BrandIcon.Load(brand); if (ico != null) Icon = ico; } catch { }

        int rowH = TextRenderer.MeasureText("Ag", _t.Body).Height;
        int btnH = rowH + 22;

        Image? logo = null;
        // A logo that fails to load leaves the header without one.
        try { if (brand.HasLogo) logo = Image.FromFile(brand.LogoPath); } catch { }
        var header = new BrandHeader(_t, logo, brand.CompanyName, "Remote support", 96) { Dock = DockStyle.Top };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(18) };

        var intro = new Label
        {
            Text = "How would you like us to help?",
            Font = _t.H2, ForeColor = _t.Ink, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(18, 18), UseMnemonic = false
        };
        body.Controls.Add(intro);

        // Two cards side by side.
        const int gap = 18;
        // The cards start below the heading: 18 top margin, plus one H2 line's height, plus 14.
        int cardTop = 18 + TextRenderer.MeasureText("Ag", _t.H2).Height + 14;
        // Two cards with an 18-pixel gap inside 720 less 36 of margins: (720 - 36 - 18) / 2 = 333
        // wide each.
        int cardW = (720 - 36 - gap) / 2;

        // A card is a panel with a title, an explanation and what you do about it. Each line is
        // measured rather than cut off, and everything below moves down rather than overlapping.
        (Card card, int inner, Func<int> y, Action<int> setY) Card(int left)
        {
            var c = new Card(_t, 16) { Location = new Point(left, cardTop), Width = cardW };
            int cur = 16;
            // Each card keeps its own cursor starting at 16, read and written through the two
            // lambdas. The usable inner width is 333 - 32 = 301.
            return (c, cardW - 32, () => cur, v => cur = v);
        }

        var doCard = Card(18);

        string doTitle = alreadyRunning ? $"{_brand.ProductName} is already running" : "Get help now";
        string doDo = alreadyRunning
            ? "It is open on this PC — its icon is by the clock. Open it to ask for help, or update it on the right."
            : "Nothing is installed. A technician can see your screen once you allow it, and fix things with "
            + "your permission. Close it when you are done.";
        string doButton = alreadyRunning ? "Open it" : "Get help now";

        Place(doCard.card, MakeLabel(doTitle, _t.H3, _t.Ink, doCard.inner), doCard.y, doCard.setY, gapAfter: 8);
        Place(doCard.card, MakeLabel(doDo, _t.Body, _t.Muted, doCard.inner), doCard.y, doCard.setY, gapAfter: 14);

        _runBtn = new RoundButton(_t, BtnStyle.Accent) { Text = doButton };
        // At least 170 wide. A longer caption gets its measured width plus 40 of padding.
        _runBtn.Size = new Size(Math.Max(170, TextRenderer.MeasureText(doButton, _t.ButtonFont).Width + 40), btnH);
        _runBtn.Click += (_, _) =>
        {
            if (_busy) return;
            // Result is set before Close so the caller sees it when ShowDialog returns.
            Result = alreadyRunning ? Outcome.OpenRunning : Outcome.RunNow;
            DialogResult = DialogResult.OK;
            Close();
        };

        int leftX = doCard.card.Location.X + doCard.card.Width + gap;
        var insCard = Card(leftX);
        var insY = insCard.y;
        int insW = insCard.inner;
        string insTitle = installed ? "Update " + brand.ProductName : "Install " + brand.ProductName;
        // The wording follows canInstall first, so a copy that cannot install shows the same text
        // whether or not it is already installed.
        string insDo
            = !canInstall ? "This copy cannot install. Ask " + brand.CompanyName + " for the full download."
            : installed ? "It is already on this PC; this puts this version over it. You will be asked for administrator permission."
                        : "So " + brand.CompanyName + " can help whenever you need it — it starts with Windows. You will be asked for administrator permission.";

        Place(insCard.card, MakeLabel(insTitle, _t.H3, _t.Ink, insW), insY, insCard.setY, gapAfter: 8);
        Place(insCard.card, MakeLabel(insDo, _t.Body, _t.Muted, insW), insY, insCard.setY, gapAfter: 10);
        // "Who is this for" sits above what is asked for, because it is asked first.
        Place(insCard.card, MakeLabel("Who is this computer for? So " + brand.CompanyName + " knows who you are when you ask for help.", _t.Small, _t.Muted, insW), insY, insCard.setY, gapAfter: 6);

        int labelH;
        // Measures one line of small caption text, then disposes the label. Field uses it to put
        // each box just under its caption.
        using (var probe = MakeLabel("Ag", _t.Small, _t.Ink, insW)) labelH = probe.PreferredSize.Height;

        // A small caption with an input box under it, at the card's current height.
        InputBox Field(string label, int left, int width, string value)
        {
            var caption = MakeLabel(label, _t.Small, _t.Ink, width);
            caption.Location = new Point(16 + left, insY());
            insCard.card.Controls.Add(caption);
            var box = new InputBox(_t, false, false, 40)
            {
                Location = new Point(16 + left, insY() + labelH + 2),
                Width = width,
                Enabled = canInstall
            };
            // The box height comes from the inner text box's preferred height plus 16.
            box.Height = box.Box.PreferredHeight + 16;
            box.Value = value;
            insCard.card.Controls.Add(box);
            return box;
        }

        // With 301 inner width, the name box gets (301 - 10) / 2 = 145 and the surname 146, with
        // 10 between them.
        int halfW = (insW - 10) / 2;
        _first = Field("Name", 0, halfW, before?.First ?? "");
        _surname = Field("Surname", halfW + 10, insW - halfW - 10, before?.Surname ?? "");
        // Moves the cursor past the shared row: caption, 2-pixel gap, box height and 6 of spacing.
        insCard.setY(insY() + labelH + 2 + _first.Height + 6); insY = insCard.y;
        _email = Field("Email address", 0, insW, before?.Email ?? "");
        insCard.setY(insY() + labelH + 2 + _email.Height + 12); insY = insCard.y;

        _first.Box.MaxLength = _surname.Box.MaxLength = 100;
        _email.Box.MaxLength = 200;
        _first.NextField(_surname.Box);          // Enter moves field to field rather than saving early
        _surname.NextField(_email.Box);

        int checkIndent = System.Windows.Forms.SystemInformation.MenuCheckSize.Width + 8;
        int checkFullSpan = insW - checkIndent;
        // The text is measured with word wrap at the width left beside the check mark. The box is
        // then as tall as the wrapped text plus 6, so a second line is not cut off.
        int wrappedH = TextRenderer.MeasureText(
            "Also let them connect when I am away", _t.Body, new Size(checkFullSpan, 0),
            TextFormatFlags.WordBreak).Height;
        _unattended = new RoundCheck(_t)
        {
            Text = "Also let them connect when I am away",
            AutoSize = false,
            Size = new Size(insW, wrappedH + 6),
            Font = _t.Body,
            ForeColor = _t.Ink,
            BackColor = Color.Transparent,
            Enabled = canInstall,
            CheckAlign = ContentAlignment.TopLeft,
            TextAlign = ContentAlignment.TopLeft
        };
        Place(insCard.card, _unattended, insY, insCard.setY, 14);

        _installBtn = new RoundButton(_t, BtnStyle.Neutral) { Text = installed ? "Update" : "Install", Enabled = canInstall };
        // Sized from "Update" whatever the label, at least 140, so the button keeps one width when
        // its text changes.
        _installBtn.Size = new Size(Math.Max(140, TextRenderer.MeasureText("Update", _t.ButtonFont).Width + 40), btnH);
        _installBtn.Click += async (_, _) =>
        {
            // After a successful install this button has become Close.
            if (_done) { Close(); return; }
            await InstallAsync();
        };

        // The default installer. It relies on Person having been set by InstallAsync before it
        // runs.
        Installer = async u =>
        {
            Directory.CreateDirectory(Launcher.CacheRoot);
            // The install runs from a staged copy of the set-up files.
            var staging = Launcher.PrepareSetup(_slug, Person);
            SetStatus("Installing… Windows will ask for permission — choose Yes.");
            int code = await Launcher.RunInstallerAsync(staging, u, InstallLog, false);
            // A zero code starts the installed copy. A failure to delete the staging folder is
            // ignored.
            if (code == 0) { Launcher.StartInstalled(_brand); try { Directory.Delete(staging, recursive: true); } catch { /* ignore */ } }
            return code;
        };

        // The controls are added after they're measured, so the size has to be worked out first.
        int actionsBottom = Math.Max(doCard.y(), insY()) + btnH + 16;
        doCard.card.Height = insCard.card.Height = actionsBottom;
        _runBtn.Location = new Point(16, actionsBottom - btnH - 16);
        _installBtn.Location = new Point(16, actionsBottom - btnH - 16);
        doCard.card.Controls.Add(_runBtn);
        insCard.card.Controls.Add(_installBtn);
        body.Controls.Add(doCard.card);
        body.Controls.Add(insCard.card);

        // The status line sits below the cards in the body and wraps at the body's width.
        _status = new Label
        {
            Location = new Point(18, cardTop + actionsBottom + 12),
            AutoSize = true, MaximumSize = new Size(720 - 36, 0), Font = _t.Body, ForeColor = _t.Ink, BackColor = Color.Transparent,
            UseMnemonic = false
        };
        body.Controls.Add(_status);

        Controls.Add(body);
        Controls.Add(header);
        // Leaves room for four lines of status text below the cards, plus 18 at the bottom.
        ClientSize = new Size(720, header.Height + cardTop + actionsBottom + 12 + rowH * 4 + 18);
    }

    private void SetStatus(string text, bool bad = false)
    {
        _status.Text = text;
        _status.ForeColor = bad ? _t.BadText : _t.Ink;
    }

    // ---- install --------------------------------------------------------------

    private async Task InstallAsync()
    {
        // Ignores clicks while an install is running or after one has finished.
        if (_busy || _done) return;

        // Checked here rather than by the installer, because the installer runs elevated with no
        // window — bad details would fail a minute later with nothing pointing at the box.
        var problem = GivenPerson.Problem(_first.Value, _surname.Value, _email.Value);
        if (problem.Length > 0)
        {
            SetStatus(problem, bad: true);
            // Focus goes to the first blank name box. If neither name is blank, it goes to the
            // email box.
            var wrong = string.IsNullOrWhiteSpace(_first.Value) ? _first : string.IsNullOrWhiteSpace(_surname.Value) ? _surname : _email;
            try { wrong.Box.Focus(); } catch { /* ignore */ }
            return;
        }
        Person = GivenPerson.Make(_first.Value, _surname.Value, _email.Value, _before);

        _busy = true;
        // Everything is locked while the installer runs. A failure or exception unlocks it all
        // again. Success re-enables only the install button, which now closes the window.
        _installBtn.Enabled = _unattended.Enabled = _runBtn.Enabled = false;
        SetBoxes(false);
        try
        {
            int code = await Installer(_unattended.Checked);
            if (code == 0)
            {
                _done = true;
                Result = Outcome.Installed;
                SetStatus($"Installed. {_brand.ProductName} is starting — it has an icon by the clock and on your desktop. You can close this window.");
                _installBtn.Text = "Close";
                _installBtn.Enabled = true;
                // Not closed here: the button now closes the dialog.
            }
            else
            {
                // An exit code of -1 is reported as the permission prompt being declined. Any
                // other non-zero code shows the last useful log line and the log's path.
                SetStatus(code == -1
                    ? "Nothing was installed: the Windows permission prompt was declined. You can try again, or get help now instead."
                    : $"The install stopped before it finished. {LastLine()} Get help now still works, and {_brand.CompanyName} can see the details in {InstallLog}.", bad: true);
                _installBtn.Enabled = _unattended.Enabled = _runBtn.Enabled = true;
                SetBoxes(true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("The install could not start: " + ex.Message, bad: true);
            _installBtn.Enabled = _unattended.Enabled = _runBtn.Enabled = true;
            SetBoxes(true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Enables or disables the three detail boxes together.
    /// </summary>
    private void SetBoxes(bool on) => _first.Enabled = _surname.Enabled = _email.Enabled = on;

    /// <summary>The most recent line of the installer's own output — passed through, and specific when it is.</summary>
    private static string LastLine()
    {
        try
        {
            // Blank lines and lines starting with "At " or "+" are skipped. The last line left
            // follows "It said: ". An empty or unreadable log gives an empty string, so the
            // message just leaves that part out.
            var lines = File.ReadAllLines(InstallLog).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("At ") && !l.StartsWith("+")).ToList();
            return lines.Count == 0 ? "" : "It said: " + lines[^1];
        }
        catch { return ""; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only the user's own close is refused during an install. Other close reasons go through.
        if (_busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// MaximumSize with zero height lets the auto-sized label wrap at the given width and grow as
    /// tall as its text needs.
    /// </summary>
    internal static Label MakeLabel(string text, Font f, Color color, int width) => new()
    {
        Text = text,
        Font = f,
        ForeColor = color,
        BackColor = Color.Transparent,
        UseMnemonic = false,
        AutoSize = true,
        MaximumSize = new Size(width, 0)
    };
}
