/*
 * Draws menu entries in a custom-painted grid and starts the program as a single instance.
 * IconGrid takes its nodes, sizes and starting selection from Configure and keeps one selected
 * index that arrow keys, the wheel and mouse hover move. It raises NodeActivated on Enter or left
 * click and BackRequested on Backspace or right click. Main picks menu or editor, then either
 * signals a running instance through named events and exits, or runs the message loop with a
 * BackgroundContext holding those events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RetroStart
{
    sealed internal class IconGrid : Control
    {
        private bool _showNames;
        private Font? _glyphFont;
        private Font? _nameFont;

        public event Action<Node>? NodeActivated;
        public event Action? BackRequested;

        private readonly List<Node> _nodes = new();
        private int _columns = 4;
        private int _iconSize = 48;
        private int _cellW = 72;
        private int _cellH = 72;
        /// <summary>
        /// -1 means no selection: before the first Configure or when the node list is empty.
        /// </summary>
        private int _selected = -1;

        public IconGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
        }

        public int SelectedIndex => _selected;


        public void Configure(List<Node> nodes, int columns, int iconSize, bool showNames, int selectIndex)
        {
            _nodes.Clear();
            _nodes.AddRange(nodes);
            // Zero or negative column counts become 1, so CellRect and HitTest never divide by
            // zero.
            _columns = Math.Max(1, columns);
            _iconSize = iconSize;
            _showNames = showNames;

            // A cell is the icon plus a gap of an eighth of its size clamped to 8..24 pixels: 48
            // gives 48+8=56, 256 gives 256+24=280.
            _cellW = iconSize + Math.Max(8, Math.Min(24, iconSize / 8));

            // Glyph text is two thirds of the icon size and at least 10 pixels (48 gives 32); the
            // font is rebuilt only when that pixel size changes.
            int glyphPx = Math.Max(10, _iconSize * 2 / 3);
            if (_glyphFont is null || (int)_glyphFont.Size != glyphPx)
            {
                _glyphFont?.Dispose();
                _glyphFont = new Font(App.UiFontName, glyphPx, GraphicsUnit.Pixel);
            }

            _nameFont ??= new Font(App.UiFontName, App.Config.TextSize);
            // With names shown, each cell adds a band of one name-font line plus 4 pixels below
            // the square icon area.
            _cellH = _showNames ? _cellW + _nameFont.Height + 4 : _cellW;

            // The requested selection is clamped into range: -3 becomes 0, 9 with five nodes
            // becomes 4, and an empty list gives -1.
            _selected = _nodes.Count > 0 ? Math.Min(Math.Max(selectIndex, 0), _nodes.Count - 1) : -1;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _glyphFont?.Dispose();
                _glyphFont = null;
                _nameFont?.Dispose();
                _nameFont = null;
            }
            base.Dispose(disposing);
        }

        public Size PreferredGridSize => new(_columns * _cellW, RowCount * _cellH);

        /// <summary>
        /// Rounds up to whole rows, so 5 nodes in 4 columns need 2; an empty grid still reports one
        /// row of height.
        /// </summary>
        private int RowCount => _nodes.Count is 0 ? 1 : (_nodes.Count + _columns - 1) / _columns;

        private Rectangle CellRect(int index)
        {
            int row = index / _columns;
            int col = index % _columns;
            return new Rectangle(col * _cellW, row * _cellH, _cellW, _cellH);
        }

        /// <summary>
        /// Maps a client point to a node index, giving -1 outside the columns or on empty cells
        /// past the last node.
        /// </summary>
        private int HitTest(Point p)
        {
            if (_cellW <= 0 || _cellH <= 0)
                return -1;
            int row = p.Y / _cellH;
            int col = p.X / _cellW;
            if (col < 0 || col >= _columns || row < 0)
                return -1;
            int index = row * _columns + col;
            return index >= 0 && index < _nodes.Count ? index : -1;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, these keys are taken for dialog navigation before OnKeyDown sees them.
            if (keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Return)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int index = _selected;
            switch (e.KeyCode)
            {
                case Keys.Left: index--; break;
                case Keys.Right: index++; break;
                case Keys.Up: index -= _columns; break;
                case Keys.Down: index += _columns; break;
                case Keys.Return:
                    ActivateIndex(_selected);
                    e.Handled = true;
                    return;
                case Keys.Back:
                    BackRequested?.Invoke();
                    e.Handled = true;
                    return;
                default:
                    return;
            }
            // Moves that leave the list are dropped and the selection stays: Down from index 2
            // with 5 nodes in 4 columns targets 6 and is ignored, yet the key still counts as
            // handled.
            if (index >= 0 && index < _nodes.Count)
            {
                _selected = index;
                Invalidate();
            }
            e.Handled = true;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Wheel up moves the selection one entry back, wheel down one forward, stopping at
            // either end.
            int next = _selected + (e.Delta > 0 ? -1 : 1);
            if (next >= 0 && next < _nodes.Count)
            {
                _selected = next;
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            // Hovering selects the cell under the pointer; empty space keeps the previous
            // selection.
            if (hit >= 0 && hit != _selected)
            {
                _selected = hit;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A left release over empty space hits -1, which ActivateIndex ignores.
            if (e.Button == MouseButtons.Left)
                ActivateIndex(HitTest(e.Location));
            else if (e.Button == MouseButtons.Right)
                BackRequested?.Invoke();
        }

        private void ActivateIndex(int index)
        {
            if (index < 0 || index >= _nodes.Count)
                return;
            NodeActivated?.Invoke(_nodes[index]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.FillRectangle(Theme.GetBrush(BackColor), ClientRectangle);
            for (int i = 0; i < _nodes.Count; i++)
            {
                Rectangle cell = CellRect(i);
                bool selected = i == _selected;
                if (selected)
                    g.FillRectangle(Theme.GetBrush(Theme.SelectionBack), cell);

                Node node = _nodes[i];
                // The icon is centred in the square top part of the cell, whose side is the cell
                // width; names go in the band beneath it.
                int pad = (_cellW - _iconSize) / 2;
                var glyphCell = new Rectangle(cell.X, cell.Y, _cellW, _cellW);
                var iconRect = new Rectangle(cell.X + pad, cell.Y + pad, _iconSize, _iconSize);

                if (_showNames && _nameFont is not null)
                {
                    var textRect = new Rectangle(cell.X + 2, cell.Y + _cellW, _cellW - 4, _cellH - _cellW);
                    TextRenderer.DrawText(g, node is BackNode ? ".." : node.Name, _nameFont, textRect,
                        selected ? Theme.SelectionFore : ForeColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                }

                // The back entry always gets a chevron; otherwise an Image wins over an Icon, and
                // a node with neither shows its first letter, or ? for an empty name.
                if (node is BackNode)
                {
                    DrawGlyph(g, "‹", glyphCell, selected);
                }
                else if (node.Image is not null)
                {
                    // Bicubic scaling is set only for the image and restored afterwards so later
                    // drawing keeps the previous mode.
                    var old = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(node.Image, Theme.FitRect(node.Image.Size, iconRect));
                    g.InterpolationMode = old;
                }
                else if (node.Icon is not null)
                {
                    g.DrawIcon(node.Icon, iconRect);
                }
                else
                {
                    string letter = node.Name.Length > 0 ? node.Name.Substring(0, 1) : "?";
                    DrawGlyph(g, letter, glyphCell, selected);
                }
            }
        }

        private void DrawGlyph(Graphics g, string text, Rectangle cell, bool selected)
        {
            // Uses the control font until Configure has created the glyph font.
            TextRenderer.DrawText(g, text, _glyphFont ?? Font, cell,
                selected ? Theme.SelectionFore : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    static internal class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The editor is requested by a -config argument in any letter case or by holding Alt
            // at launch.
            bool configRequested = args.Any(a => a.Equals("-config", StringComparison.OrdinalIgnoreCase))
                                || (Control.ModifierKeys & Keys.Alt) == Keys.Alt;

            // The named mutex reports whether this process is the first; the using keeps it alive
            // until Main returns after the message loop ends.
            using var mutex = new Mutex(true, App.MutexName, out bool firstInstance);

            // Both processes open the same named auto-reset events, so a Set from a later launch
            // releases one waiter in the running instance and then resets.
            using var showMenuEvent = new EventWaitHandle(false, EventResetMode.AutoReset, App.ShowMenuEventName);
            using var showConfigEvent = new EventWaitHandle(false, EventResetMode.AutoReset, App.ShowConfigEventName);

            if (!firstInstance)
            {
                // Allow the running instance to bring its window to the foreground.
                AllowSetForegroundWindow(-1);

                (configRequested ? showConfigEvent : showMenuEvent).Set();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Taskbar sync runs on a thread-pool thread, so the message loop starts without
            // waiting for it.
            ThreadPool.QueueUserWorkItem(_ => AppIcon.SyncTaskbar());
            Application.Run(new BackgroundContext(configRequested, showMenuEvent, showConfigEvent));
        }

        /// <summary>
        /// Win32 call; -1 (ASFW_ANY) grants the right to every process rather than one process id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
    }
}
