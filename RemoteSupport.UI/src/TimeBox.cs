/*
 * Fills the themed combo with one Slot per step from midnight. Value converts between a DateTime
 * and the selected slot. The selection is the only state, and ValueChanged passes on
 * SelectedIndexChanged.
 */
namespace RemoteSupport.UI;

using System.Globalization;

/// <summary>
/// A time of day, picked from a list of them, on the themed combo's own wheel. Hours and minutes
/// only, shown as "HH:mm".
/// </summary>
public class TimeBox : ThemedCombo
{
    public TimeBox(Theme t, int stepMinutes = 15) : base(t)
    {
        // Midnight to the last step before the next midnight.
        for (int m = 0; m < 24 * 60; m += stepMinutes)
            Items.Add(new Slot { Time = TimeSpan.FromMinutes(m) });

        MaxDropDownItems = 12;
        // Set before the handler is attached, so the initial 09:00 raises no ValueChanged.
        Value = DateTime.Today.AddHours(9);
        SelectedIndexChanged += (_, _) => ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ValueChanged;

    public DateTime Value
    {
        // Today's date plus the slot's time, or 09:00 when nothing is selected.
        get => DateTime.Today.Add((SelectedItem as Slot)?.Time ?? TimeSpan.FromHours(9));
        set
        {
            // Seconds are dropped, so 09:00:40 matches the 09:00 slot.
            var t = new TimeSpan(value.Hour, value.Minute, 0);
            int at = 0;
            // Slots are in order, so the walk stops at the first later one. With 15-minute steps,
            // 09:10 stops at 09:15 (index 37) and is inserted there.
            for (; at < Items.Count; at++)
            {
                TimeSpan slot = ((Slot)Items[at]).Time;
                if (slot == t) { SelectedIndex = at; return; }
                if (slot > t) break;
            }
            // Not a step the box offers: the time gets a slot of its own, in order.
            Items.Insert(at, new Slot { Time = t });
            SelectedIndex = at;
        }
    }

    private sealed class Slot
    {
        public TimeSpan Time;
        public override string ToString()
            => DateTime.Today.Add(Time).ToString("HH:mm", CultureInfo.InvariantCulture);
    }
}
