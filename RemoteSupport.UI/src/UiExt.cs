/*
 * Extension methods that theme an existing ListView or ListBox in place and return it for
 * chaining. The ListView becomes an owner-drawn details table: the header and every cell are
 * painted by handlers, while row drawing is empty. HeaderFiller and EmptyFiller are attached once
 * a handle exists. Align is shared by header and cell drawing.
 */
namespace RemoteSupport.UI;

public static class UiExt
{
    /// <summary>
    /// Themes a list view as an owner-drawn details table with a themed
    /// header and rows.
    /// </summary>
    public static ListView Themed(this ListView lv, Theme t)
    {
        lv.BorderStyle = BorderStyle.None;   // flat, borderless
        lv.BackColor = t.Surface;
        lv.ForeColor = t.Ink;
        lv.Font = t.Body;
        lv.FullRowSelect = true;
        lv.View = View.Details;
        lv.OwnerDraw = true;

        lv.DrawColumnHeader += (s, e) =>
        {
            using var hb = new SolidBrush(t.SurfaceAlt);
            using var hf = new Font("Segoe UI", 9f, FontStyle.Bold);
            e.Graphics.FillRectangle(hb, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header?.Text ?? "", hf,
                Rectangle.Inflate(e.Bounds, -8, 0), t.SurfaceAltText,
                TextFormatFlags.VerticalCenter | Align(e.Header));
        };
        lv.DrawSubItem += (s, e) =>
        {
            // A missing item counts as unselected.
            var selected  = e.Item?.Selected ?? false;
            using (var rowBrush = new SolidBrush(selected ? t.SurfaceAlt : t.Surface))
                e.Graphics.FillRectangle(rowBrush, e.Bounds);
            // The item's own ForeColor is kept unless the row is selected.
            var color = e.Item?.ForeColor ?? t.Ink;
            if (selected) color = t.SurfaceAltText;
            TextRenderer.DrawText(e.Graphics, e.SubItem?.Text ?? "",
                e.Item?.Font ?? t.Body, Rectangle.Inflate(e.Bounds, -8, 0), color,
                TextFormatFlags.VerticalCenter | Align(e.Header) | TextFormatFlags.EndEllipsis);
        };
        // Left empty because DrawSubItem paints every cell, including the first column.
        lv.DrawItem += (s, e) => { /* sub-items do all the work */ };

        void AttachFillers()
        {
            HeaderFiller.Attach(lv, t);
            EmptyFiller.Attach(lv);
        }

        // Attaches again on every handle creation, and immediately if the handle already exists.
        lv.HandleCreated += (_, _) => AttachFillers();
        if (lv.IsHandleCreated) AttachFillers();
        return lv;
    }

    /// <summary>
    /// Themes a list of plain text items with owner-drawn rows and returns
    /// the same ListBox.
    /// </summary>
    public static ListBox Themed(this ListBox lb, Theme t)
    {
        lb.BorderStyle = BorderStyle.None;
        lb.BackColor = t.Surface;
        lb.ForeColor = t.Ink;
        lb.DrawMode = DrawMode.OwnerDrawFixed;
        // Row height is the height of "Ag" in the list font plus 8.
        lb.ItemHeight = TextRenderer.MeasureText("Ag", lb.Font).Height + 8;
        // The control keeps its assigned height instead of snapping to whole rows.
        lb.IntegralHeight = false;
        lb.DrawItem += (_, e) =>
        {
            // The index is -1 when there is no item to draw, and then nothing is painted.
            if (e.Index < 0) return;
            var selected = (e.State & DrawItemState.Selected) != 0;
            using (var brush = new SolidBrush(selected ? t.SurfaceAlt : t.Surface))
                e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, lb.GetItemText(lb.Items[e.Index]), lb.Font,
                Rectangle.Inflate(e.Bounds, -6, 0), selected ? t.SurfaceAltText : t.Ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };
        return lb;
    }

    /// <summary>
    /// Only right alignment is honoured; centred columns and a missing header draw left-aligned.
    /// </summary>
    static TextFormatFlags Align(ColumnHeader? h) =>
        h is not null && h.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left;
}
