// Stand-in for the maker's WinForms kit (SOLMEVIO.Tools.WinFormsKit, not served): keeps a window
// inside the screen it opens on, and paints list-view headers in the dark theme.
namespace SOLMEVIO.Tools.WinFormsKit;

public static class ScreenFit
{
    /// <summary>When <paramref name="form"/> loads, shrinks it to the working area of its screen and moves it fully onto it.</summary>
    public static void Init(Form form)
    {
        form.Load += (_, _) =>
        {
            var area = Screen.FromControl(form).WorkingArea;
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
            form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
            form.Location = new Point(
                Math.Max(area.Left, Math.Min(form.Left, area.Right - form.Width)),
                Math.Max(area.Top, Math.Min(form.Top, area.Bottom - form.Height)));
        };
    }
}

public static class ListViewHeaderTheme
{
    /// <summary>Draws the column headers of <paramref name="list"/> in the theme's colours; rows draw as usual.</summary>
    public static void Attach(ListView list)
    {
        list.OwnerDraw = true;
        list.DrawItem += (_, e) => e.DrawDefault = true;
        list.DrawSubItem += (_, e) => e.DrawDefault = true;
        list.DrawColumnHeader += (_, e) =>
        {
            if (!ThemeManager.IsDark)
            {
                e.DrawDefault = true;
                return;
            }
            using (var back = new SolidBrush(Color.FromArgb(45, 45, 48)))
                e.Graphics.FillRectangle(back, e.Bounds);
            using (var line = new Pen(Color.FromArgb(70, 70, 70)))
                e.Graphics.DrawLine(line, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);
            TextRenderer.DrawText(e.Graphics, e.Header?.Text, list.Font, Rectangle.Inflate(e.Bounds, -4, 0), ThemeApplier.Fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        };
    }
}
