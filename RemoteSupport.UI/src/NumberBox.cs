/*
 * Turns InputBox's inner Box into a whole-number field. The text is the only state: Value parses
 * and clamps it on every read and writes a clamped number back on every set.
 */
namespace RemoteSupport.UI;

using System.Globalization;

/// <summary>A whole number, typed or nudged with the arrow keys, kept within a stated range.</summary>
public class NumberBox : InputBox
{
    public int Minimum { get; set; }
    public int Maximum { get; set; }

    public NumberBox(Theme t, int minimum, int maximum, int value, int height = 40) : base(t, false, false, height)
    {
        Minimum = minimum;
        Maximum = maximum;
        Box.TextAlign = HorizontalAlignment.Center;
        Box.Text = Math.Clamp(value, minimum, maximum).ToString(CultureInfo.InvariantCulture);
        // Only digits and control keys reach the text, so a minus sign cannot be typed.
        Box.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
        Box.KeyDown += (_, e) =>
        {
            // Value++ reads the clamped number and the setter clamps again, so at Maximum the text
            // stays put.
            if (e.KeyCode == Keys.Up) { Value++; e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down) { Value--; e.Handled = e.SuppressKeyPress = true; }
        };
        // Rewrites the text in clamped form on leaving: with a range of 1 to 30, "0042" becomes
        // "30" and an empty box becomes "1".
        Box.Leave += (_, _) => Value = Value;
    }

    public decimal Value
    {
        get => decimal.TryParse(Box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal n)
            ? Math.Clamp(n, Minimum, Maximum) : Minimum;
        set => Box.Text = ((int)Math.Clamp(value, Minimum, Maximum)).ToString(CultureInfo.InvariantCulture);
    }
}
