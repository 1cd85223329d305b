/*
 * The two parts of an owner-drawn details list that no draw event reaches: the header strip to
 * the right of the last column, and the empty area below the last row. Each filler listens to the
 * native paint of its window and paints that part in the theme's colours after it. Attaching twice
 * to the same list does nothing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RemoteSupport.UI;

public static class HeaderFiller
{
    private const int LVM_GETHEADER = 0x101F;
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    private static readonly ConditionalWeakTable<ListView, Painter> Attached = new();

    public static void Attach(ListView lv, Theme t)
    {
        if (Attached.TryGetValue(lv, out _)) return;
        IntPtr header;
        try { header = SendMessage(lv.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero); }
        catch { return; }   // no native header to reach
        if (header == IntPtr.Zero) return;
        var p = new Painter(lv, t);
        p.AssignHandle(header);
        Attached.Add(lv, p);
        lv.HandleDestroyed += (_, _) => { p.ReleaseHandle(); Attached.Remove(lv); };
    }

    private sealed class Painter(ListView lv, Theme t) : NativeWindow
    {
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != 0x000F) return;   // WM_PAINT
            int right = lv.Columns.Cast<ColumnHeader>().Sum(c => c.Width) - HScroll();
            using var g = Graphics.FromHwnd(Handle);
            var rest = Rectangle.FromLTRB(Math.Max(0, right), 0, (int)g.VisibleClipBounds.Right, (int)g.VisibleClipBounds.Bottom);
            if (rest.Width <= 0) return;
            using var b = new SolidBrush(t.SurfaceAlt);
            g.FillRectangle(b, rest);
        }

        private int HScroll() => lv.Items.Count > 0 ? -lv.Items[0].Bounds.Left : 0;
    }
}

public static class EmptyFiller
{
    private static readonly ConditionalWeakTable<ListView, Painter> Attached = new();

    public static void Attach(ListView lv)
    {
        if (Attached.TryGetValue(lv, out _) || !lv.IsHandleCreated) return;
        var p = new Painter(lv);
        p.AssignHandle(lv.Handle);
        Attached.Add(lv, p);
        lv.HandleDestroyed += (_, _) => { p.ReleaseHandle(); Attached.Remove(lv); };
    }

    private sealed class Painter(ListView lv) : NativeWindow
    {
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != 0x000F) return;   // WM_PAINT
            int top = lv.Items.Count == 0 ? 0 : lv.Items[lv.Items.Count - 1].Bounds.Bottom;
            if (top >= lv.ClientSize.Height) return;
            using var g = Graphics.FromHwnd(Handle);
            using var b = new SolidBrush(lv.BackColor);
            g.FillRectangle(b, new Rectangle(0, Math.Max(0, top), lv.ClientSize.Width, lv.ClientSize.Height - Math.Max(0, top)));
        }
    }
}
