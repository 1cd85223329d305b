/*
 * Plays two embedded sounds, a throttled ding and a ring repeated by a timer, and keeps a mute
 * flag in a JSON file under local application data. Muted is read from the file on first use and
 * written back whenever it changes. Every playback path checks Muted first, and Play builds one
 * cached SoundPlayer per sound.
 */
using System.Media;
using System.Text.Json;
using RemoteSupport.Shared;

namespace RemoteSupport.UI;

// The app's sounds: a short ding, and a repeating ring for an incoming call. The mute is saved between sessions.
public static class Sounds
{
    public static event Action? MutedChanged;

    // Raised whenever a sound plays for real, with its name.
    public static event Action<string>? Played;

    public static bool Muted
    {
        get
        {
            // Loaded once on first read: a missing file, unreadable file or bad JSON all mean
            // unmuted.
            if (_muted == null)
                try
                {
                    _muted = File.Exists(Path_)
                          && JsonSerializer.Deserialize<Saved>(File.ReadAllText(Path_))?.Muted == true;
                }
                catch { _muted = false; }
            return _muted.Value;
        }
        set
        {
            // Comparing through the getter loads the saved value first, so an unchanged setting
            // never rewrites the file.
            if (Muted == value) return;
            _muted = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path_)!);
                File.WriteAllText(Path_, JsonSerializer.Serialize(new Saved { Muted = value }));
            }
            catch { }
            // Muting stops the current ring, but the timer keeps ticking and RingOnce checks Muted
            // on each tick, so unmuting resumes on the next tick.
            if (value) { try { _ring?.Stop(); } catch { } }
            MutedChanged?.Invoke();
        }
    }
    private static bool? _muted;

    private sealed class Saved { public bool Muted { get; set; } }
    private static string Path_ => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSupport", "sounds.json");

    private static SoundPlayer? _ding, _ring;
    private static System.Windows.Forms.Timer? _ringTimer;
    private static DateTime _lastDing;

    // A share can be started and stopped quickly; keep that from turning into a noise.
    public static void Ding()
    {
        // Calls within 1.2 s of the last played ding are dropped without resetting the clock:
        // dings at 0, 0.5 and 1.3 s play at 0 and 1.3.
        if (Muted || DateTime.UtcNow - _lastDing < TimeSpan.FromSeconds(1.2)) return;
        _lastDing = DateTime.UtcNow;
        Play(ref _ding, Chimes.Ding);
        Played?.Invoke("ding");
    }

    // Rings on a bell's tempo while a call waits for an answer, and stops the moment it is taken.
    public static void Ringing(bool on)
    {
        // A request for the state the timer is already in returns early, which also makes stopping
        // a never-started ring a no-op.
        if (on == (_ringTimer?.Enabled ?? false)) return;
        if (!on) { _ringTimer!.Stop(); try { _ring?.Stop(); } catch { } return; }
        if (_ringTimer == null)
        {
            _ringTimer = new System.Windows.Forms.Timer { Interval = 4000 };
            _ringTimer.Tick += (_, _) => RingOnce();
        }
        _ringTimer.Start();
        // The first ring plays immediately; after that the timer repeats it every 4 seconds.
        RingOnce();
    }

    public static bool IsRinging => _ringTimer?.Enabled ?? false;

    private static void RingOnce()
    {
        if (Muted) return;
        Play(ref _ring, Chimes.Ring);
        Played?.Invoke("ring");
    }

    // Audio problems are swallowed.
    private static void Play(ref SoundPlayer? player, Func<byte[]> wav)
    {
        try
        {
            // The player is built and loaded on first use and stored through the ref, so later
            // plays reuse it.
            if (player == null)
            {
                player = new SoundPlayer(new MemoryStream(wav()));
                player.Load();
            }
            player.Play();
        }
        catch { }
    }
}
