using RemoteSupport.Shared;
using RemoteSupport.UI;

namespace RemoteSupport.Host;

/// <summary>
/// The "allow this person in?" question shown on the machine being aided.
///
/// It runs on a separate UI thread rather than as a window in the main form. It has
/// to come up while the host is otherwise busy, and it must not share a message loop
/// with anything that could block it.
/// </summary>
static class ConsentPrompt
{
    /// <summary>The visitor can choose a shorter question, never a question nobody can answer.</summary>
    public static int Seconds(int configured) => Math.Max(5, configured <= 0 ? 60 : configured);

    /// <summary>Asks the user. Blocks until they decide or the prompt times out.</summary>
    public static (ConsentAnswer Answer, bool FilesAllowed) Ask(Branding brand, string technicianName, int timeoutSeconds,
        CancellationToken withdrawn = default, string visitorCompany = "")
    {
        var answer = ConsentAnswer.Declined;
        var files = false;

        var thread = new Thread(() =>
        {
            try
            {
                Application.EnableVisualStyles();
                // Allowed only before the process has its first window: a second prompt goes on without it.
                try { Application.SetCompatibleTextRenderingDefault(false); } catch (InvalidOperationException) { }
using var form = new ConsentForm(brand, technicianName, timeoutSeconds, visitorCompany);
                // The caller may stop waiting before the user has answered — the visitor cancelled,
                // or left. The question is then withdrawn rather than left standing where the user
                // could still press Allow on a connection nobody is asking for any more.
                using var withdrawal = withdrawn.Register(() =>
                {
                    try { form.BeginInvoke(new Action(form.Withdraw)); }
                    catch { /* The form may already be gone. */ }
                });
                // A prompt already withdrawn never gets a chance to show.
                form.Shown += (_, _) => { if (withdrawn.IsCancellationRequested) form.Withdraw(); };
                var reply = form.ShowDialog();
                answer = reply == DialogResult.OK ? ConsentAnswer.Allowed
                    : form.WasWithdrawn || withdrawn.IsCancellationRequested ? ConsentAnswer.Withdrawn
                    : form.TimedOut ? ConsentAnswer.TimedOut
                    : ConsentAnswer.Declined;
                files = answer == ConsentAnswer.Allowed && form.FilesAllowed;
            }
            catch
            {
                // If the prompt cannot be shown, the answer is no. Failing open would leave an
                // unattended machine open to control.
                answer = ConsentAnswer.Declined;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();

        return (answer, files);
    }

    private sealed class ConsentForm : Form
    {
	            private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
	            private readonly Label _countdown;
	            private readonly CheckBox? _files;
            private int _remaining;
            // Read after ShowDialog() returns, which is on the thread that ran it (the
            // prompt's own STA thread), so there is no cross-thread visibility issue.
            public bool TimedOut { get; private set; }
            public bool WasWithdrawn { get; private set; }
            public bool FilesAllowed => _files?.Checked ?? false;

            /// <summary>Closes the question from another thread — the visitor gave up waiting.</summary>
            public void Withdraw()
            {
                if (IsDisposed) return;
                WasWithdrawn = true;
                _timer.Stop();
                DialogResult = DialogResult.Abort;
                Close();
            }

            public ConsentForm(Branding brand, string tech, int timeoutSeconds, string visitorCompany = "")
            {
                _remaining = Seconds(timeoutSeconds);
                var t = Theme.FromBranding(brand, AppSurface.Host);

                Image? logo = null;
                try { if (brand.HasLogo) logo = Image.FromFile(brand.LogoPath); }
                catch { /* a logo that cannot be read is no reason to withhold consent */ }

                Text = $"{brand.CompanyName} — {brand.ProductName}";
                var copy = visitorCompany.Length > 0;
                var filesHeight = copy
                    ? TextRenderer.MeasureText("Ag\nAg", t.Body, new System.Drawing.Size(460, int.MaxValue),
                        System.Windows.Forms.TextFormatFlags.WordBreak).Height + 12
                    : 0;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = true;
                TopMost = true;
                Font = t.Body;
                BackColor = t.Mist;

                Shown += (_, _) => NativeDark.Apply(this, t);

// One roof for the whole application, and one card in which the question is asked.
                var canvas = new CanvasPanel(t) { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 16) };
                Controls.Add(canvas);
                Controls.Add(new BrandHeader(t, logo, brand.CompanyName, brand.ProductName, height: 88));

                var card = new Card(t, padding: 20) { Dock = DockStyle.Fill };
                canvas.Controls.Add(card);

                var band = new Panel { Dock = DockStyle.Bottom, Height = 52,
                    BackColor = System.Drawing.Color.Transparent };
                var allow = new RoundButton(t, BtnStyle.Primary) { Text = "Allow", Dock = DockStyle.Right, Width = 150, Height = 46, DialogResult = DialogResult.OK };
                var deny = new RoundButton(t, BtnStyle.Ghost) { Text = "Deny", Dock = DockStyle.Right, Width = 110, Height = 46, DialogResult = DialogResult.Cancel };
                band.Controls.Add(allow);
                band.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10, BackColor = System.Drawing.Color.Transparent });
                band.Controls.Add(deny);

                _countdown = new Label
                {
                    Dock = DockStyle.Bottom,
                    Height = 32,
                    ForeColor = t.Muted,
                    Font = t.Small,
                    BackColor = System.Drawing.Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft,
                    UseMnemonic = false,
                };

                var who = string.IsNullOrWhiteSpace(tech) ? "A technician" : tech;
                var message = new Label
                {
                    Dock = DockStyle.Fill,
                    BackColor = System.Drawing.Color.Transparent,
                    ForeColor = t.Ink,
                    Font = new System.Drawing.Font("Segoe UI", 10),
                    UseMnemonic = false,
                    AutoEllipsis = false,
                    Text = visitorCompany.Length > 0
                            ? $"{who} is asking to connect to this computer with the code you made. They are NOT from {brand.CompanyName}.\n\n"
                              + $"If you allow it, they can see your screen and use your mouse and keyboard until the session ends. "
                              + $"They cannot run anything, and cannot copy files unless you tick the box below. {brand.CompanyName} is told and can end it.\n\n"
                              + $"If you did not give them a code, press Deny."
                            : $"{who} is requesting to connect to this computer.\n\n"
                              + $"If you allow this, they will be able to see your screen, control your mouse and keyboard, transfer files and run maintenance tasks until the session ends.",
                };
	                var heading = new Label
	                {
	                    Dock = DockStyle.Top, Height = 82, BackColor = System.Drawing.Color.Transparent,
	                    ForeColor = t.Ink, UseMnemonic = false, AutoEllipsis = false,
	                    Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold),
	                    // A remote connection from a visitor lands on a machine that may be unattended —
	                    // saying so plainly is the difference between asking and being manipulated.
	                    Text = visitorCompany.Length > 0 ? "Allow somebody from outside?" : "Allow a remote support connection?",
	                };
	                // If the wording grows past two lines, the heading grows with it
	                // rather than the sentence under it being pushed into the buttons.
	                heading.Height = Math.Max(82, Need(heading.Text, heading.Font) + 16);

	                var statementHeight = Need(message.Text, message.Font) + 12;

	                ClientSize = new System.Drawing.Size(540,
	                    Math.Max(500, 158 + heading.Height + statementHeight + filesHeight + _countdown.Height + band.Height + 8));
	                card.Controls.Add(message);
	                card.Controls.Add(heading);
	                if (copy)
	                {
	                    _files = new RoundCheck(t) { Text = "Also let them copy files to and from this computer",
	                        Dock = DockStyle.Bottom, Height = filesHeight, AutoSize = false, Checked = false,
	                        Font = t.Body, ForeColor = t.Ink, BackColor = System.Drawing.Color.Transparent, UseMnemonic = false };
	                    card.Controls.Add(_files);
	                }
	                card.Controls.Add(_countdown);
	                card.Controls.Add(band);

                AcceptButton = allow;
                CancelButton = deny;

                // Measured at the text width inside the card's own margins.
int Need(string text, System.Drawing.Font font) =>
                TextRenderer.MeasureText(text, font, new System.Drawing.Size(464, int.MaxValue),
                    System.Windows.Forms.TextFormatFlags.WordBreak).Height;

                Tick();
                _timer.Tick += (_, _) => { Tick(); RemoteSupport.UI.ComeForward.StayOnTop(this); };
                Shown += (_, _) => { _timer.Start(); RemoteSupport.UI.ComeForward.Now(this); try { allow.Focus(); } catch { } };
FormClosed += (_, _) => _timer.Stop();
            }

            protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
            {
                _timer.Stop();
                base.OnFormClosing(e);
            }

            private void Tick()
            {
                _countdown.Text = $"Declining automatically in {_remaining} second{(_remaining == 1 ? "" : "s")}.";
                if (_remaining-- <= 0)
                {
                    _timer.Stop();
                    TimedOut = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }
        }
}
