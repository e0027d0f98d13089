/*
 * Supplies the app's colors, switching between fixed dark values and system colors by the
 * dark-theme config flag each time a property is read, plus accents that stay the same in both
 * modes. Brushes and pens are shared per ARGB value, and ApplyDark pushes the dark palette onto a
 * control hierarchy. FitRect scales a size into a box without distortion.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RetroStart
{
    static class Theme
    {
        /// <summary>
        /// Read from config on every access, so each color property reflects the setting at the
        /// moment it is read.
        /// </summary>
        public static bool Dark => App.Config.DarkTheme;

        public static Color WindowBack => Dark ? Color.FromArgb(32, 32, 32) : SystemColors.Window;
        public static Color InputBack => Dark ? Color.FromArgb(45, 45, 45) : SystemColors.Window;
        public static Color Fore => Dark ? Color.FromArgb(230, 230, 230) : SystemColors.ControlText;
        public static Color Border => Dark ? Color.FromArgb(130, 130, 130) : Color.FromArgb(100, 100, 100);
        public static Color ItemSeparator => Dark ? Color.FromArgb(90, 90, 90) : Color.FromArgb(200, 200, 200);
        public static Color ToolbarSeparator => Dark ? Color.FromArgb(100, 100, 100) : Color.FromArgb(160, 160, 160);
        public static Color SelectionBack => Color.FromArgb(0, 120, 215);
        public static Color SelectionFore => Color.White;
        public static Color FolderChevron => Color.Gray;
        public static Color ButtonBack => Color.FromArgb(60, 60, 60);
        public static Color ButtonBorder => Color.FromArgb(90, 90, 90);

        // Aspect-fitted rect of `source` inside `bounds`, centered.
        public static Rectangle FitRect(Size source, Rectangle bounds)
        {
            if (source.Width <= 0 || source.Height <= 0)
                return bounds;
            // The smaller ratio keeps both sides inside bounds and can scale up as well as down;
            // e.g. a 64x32 source in a 16x16 box gives scale 0.25, a 16x8 rect, offset 0 across
            // and 4 down.
            float scale = System.Math.Min((float)bounds.Width / source.Width,
                (float)bounds.Height / source.Height);
            // Clamping to 1 keeps a very thin source from rounding away to nothing.
            int w = System.Math.Max(1, (int)System.Math.Round(source.Width * scale));
            int h = System.Math.Max(1, (int)System.Math.Round(source.Height * scale));
            return new Rectangle(bounds.X + (bounds.Width - w) / 2,
                                 bounds.Y + (bounds.Height - h) / 2, w, h);
        }

        // Cached brushes/pens: creating GDI objects per paint would leak or
        // churn GDI handles. These live for the process lifetime.
        static readonly Dictionary<int, SolidBrush> BrushCache = new Dictionary<int, SolidBrush>();
        static readonly Dictionary<int, Pen> PenCache = new Dictionary<int, Pen>();

        public static SolidBrush GetBrush(Color color)
        {
            // Keyed by ARGB, so colors with equal values share one brush; callers get a shared
            // instance and must not dispose it.
            int key = color.ToArgb();
            if (!BrushCache.TryGetValue(key, out SolidBrush brush))
            {
                brush = new SolidBrush(color);
                BrushCache[key] = brush;
            }
            return brush;
        }

        public static Pen GetPen(Color color)
        {
            int key = color.ToArgb();
            if (!PenCache.TryGetValue(key, out Pen pen))
            {
                pen = new Pen(color);
                PenCache[key] = pen;
            }
            return pen;
        }

        // Recursive.
        public static void ApplyDark(Control root)
        {
            root.BackColor = WindowBack;
            root.ForeColor = Fore;
            foreach (Control child in root.Controls)
            {
                // Inputs, buttons and tag "sep" separators are recolored without recursing into
                // them; only other controls are descended into, so containers nested inside
                // buttons or inputs keep their colors.
                if (child is TreeView || child is TextBox)
                {
                    child.BackColor = InputBack;
                    child.ForeColor = Fore;
                }
                else if (child is Button b)
                {
                    b.BackColor = ButtonBack;
                    b.ForeColor = Fore;
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = ButtonBorder;
                }
                else if (child.Tag as string == "sep")
                    child.BackColor = ToolbarSeparator;
                else
                    ApplyDark(child);
            }
        }
    }
}
