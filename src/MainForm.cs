/*
 * Shows a borderless, topmost launcher menu built from a tree loaded through ShortcutCache and
 * placed centred above the cursor point captured at construction. A folder appears either as an
 * owner-drawn list or as an IconGrid. Opening a folder pushes the parent folder and its selected
 * index onto a stack, so going back restores the old selection, and a breadcrumb label shows the
 * path. Typing printable characters switches to a search mode that flattens the current folder's
 * subtree into a list of matching shortcut and clipboard entries; while that mode is on, the
 * form's key preview handles editing keys before Escape or back navigation. Item and folder icons
 * are loaded on a worker task after the window is first shown and are handed back through
 * BeginInvoke. A successful launch, copy or reveal closes the form, and so does losing activation
 * once the form is ready, unless an error box is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RetroStart
{
    /// <summary>
    /// Borderless pop-up menu shown above the cursor. Lists the current
    /// folder's entries, or an icon grid for folders marked icons-only, and
    /// supports type-to-search across the current folder's subtree.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ListBox _listBox;
        private readonly Label _pathLabel;
        /// <summary>
        /// Breadcrumb height: the list font's height plus 8 px.
        /// </summary>
        private readonly int _crumbHeight;
        private readonly AppConfig _config;
        /// <summary>
        /// Cursor position taken once when the form is built; every resize re-centres the window on
        /// this point, even if the mouse has moved since.
        /// </summary>
        private readonly Point _anchor;
        /// <summary>
        /// Set only while the modal error box is open, so the Deactivate that box causes does not
        /// close the menu.
        /// </summary>
        private bool _suppressClose;
        /// <summary>
        /// Stays false until Shown has run, so activation changes during start-up cannot close the
        /// form.
        /// </summary>
        private bool _ready;
        private readonly Font _chevronFont;
        /// <summary>
        /// Free width kept at the right of folder rows: the chevron's inked width plus 18 px.
        /// </summary>
        private readonly int _chevronReserve;
        /// <summary>
        /// Inked bounds of the chevron glyph, used to centre it by its visible pixels rather than
        /// its line box.
        /// </summary>
        private readonly Rectangle _chevronInk;
        private readonly Rectangle _textInk;
        private FolderNode _currentFolder;
        private Icon _folderIcon;
        private Image _folderImage;
        private IconGrid _grid;
        /// <summary>
        /// Picks which view is live: the grid or the list. Sizing, layout and repainting branch on
        /// it.
        /// </summary>
        private bool _gridActive;
        private bool _showCrumb;
        private bool _searchActive;
        /// <summary>
        /// Insertion point in _searchText, kept between 0 and _searchText.Length.
        /// </summary>
        private int _searchCursor;

        /// <summary>
        /// A separator row is a quarter of a line, but never below the app minimum: LineSize 24
        /// gives 6 px unless the minimum is larger.
        /// </summary>
        private int SeparatorHeight => Math.Max(App.MinSeparatorHeight, _config.LineSize / 4);

        /// <summary>
        /// Previous selection, used to tell which way the selection moved when it lands on a
        /// separator; -1 after every refill.
        /// </summary>
        private int _lastSelectedIndex = -1;
        /// <summary>
        /// Empty placeholder until LoadShortcuts replaces it. HasCustomRootName compares the root's
        /// name with this "Root" name.
        /// </summary>
        private FolderNode _rootFolder = new FolderNode("Root", new List<Node>());
        /// <summary>
        /// Each entry holds the parent folder and the index that was selected in it when a child
        /// folder was opened.
        /// </summary>
        private readonly Stack<(FolderNode Folder, int Index)> _navStack = new Stack<(FolderNode Folder, int Index)>();
        private string _searchText = "";

        public MainForm()
        {
            _config = App.Config;
            // Captured here, before any layout, so placement stays tied to where the menu was
            // summoned.
            _anchor = Cursor.Position;
            _currentFolder = _rootFolder;
            _folderIcon = ShortcutCache.FolderIcon;
            _folderImage = ShortcutCache.FolderImage;

            SetStyle(ControlStyles.ResizeRedraw, true);
            Text = "RetroStart";
            AppIcon.Apply(this);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            // Placeholder size; UpdateWindowBounds resizes the window once its content is known.
            ClientSize = new Size(160, 320);
            // Lets the form's KeyDown and KeyPress see keys before the focused list or grid, which
            // is how typing starts a search and how search keys get handled first.
            KeyPreview = true;

            _listBox = new ListBox
            {
                BorderStyle = BorderStyle.None,
                Font = new Font(App.UiFontName, _config.TextSize),
                IntegralHeight = false,
                ItemHeight = _config.LineSize,
                DrawMode = DrawMode.OwnerDrawVariable
            };
            _listBox.MeasureItem += ListBox_MeasureItem;
            _listBox.DrawItem += ListBox_DrawItem;
            _listBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;
            _listBox.MouseWheel += ListBox_MouseWheel;
            _listBox.Click += (sender, e) => ActivateSelected();
            _listBox.MouseUp += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    // Going back from search results ends the search first, as Escape does.
                    if (_searchActive)
                        ExitSearch();
                    NavigateBack();
                }
            };
            _listBox.KeyDown += ListBox_KeyDown;
            Controls.Add(_listBox);

            // The chevron is the largest of the list font height, 10 px and two thirds of the icon
            // size; IconSize 24 with a 15 px font gives 16 px.
            int chevronSize = Math.Max(_listBox.Font.Height, Math.Max(10, _config.IconSize * 2 / 3));
            _chevronFont = new Font(App.UiFontName, chevronSize, GraphicsUnit.Pixel);
            _chevronInk = GlyphInk(_chevronFont, "›");
            _chevronReserve = _chevronInk.Width + 18;
            // Inked bounds of "A" centre row text on its visible glyphs instead of the font's full
            // line height.
            _textInk = GlyphInk(_listBox.Font, "A");
            // The list and chevron fonts are created here and owned by the form, so they are
            // disposed when the form closes.
            FormClosed += (sender, e) =>
            {
                _chevronFont.Dispose();
                _listBox.Font.Dispose();
            };

            // The crumb gets 8 px of vertical padding above the font height.
            _crumbHeight = _listBox.Font.Height + 8;
            _pathLabel = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 10, 0),
                Font = _listBox.Font,
                Height = _crumbHeight,
                Visible = false,
                BackColor = Theme.Dark ? Theme.InputBack : Color.FromArgb(240, 240, 240),
                ForeColor = Theme.Dark ? Theme.Fore : Color.FromArgb(80, 80, 80)
            };
            Controls.Add(_pathLabel);

            if (Theme.Dark)
            {
                BackColor = Theme.WindowBack;
                _listBox.BackColor = Theme.WindowBack;
                _listBox.ForeColor = Theme.Fore;
            }

            KeyDown += MainForm_KeyDown;
            KeyPress += (sender, e) => HandleSearchKeyPress(e);
            // Clicking outside the menu deactivates it and closes it, but not before Shown, and
            // not while an error box is up.
            Deactivate += (sender, e) =>
            {
                if (_ready && !_suppressClose)
                    Close();
            };
            // Load runs before Shown, so the window is sized from real content on its first
            // appearance.
            Load += (sender, e) => LoadShortcuts();
            Shown += MainForm_Shown;
        }

        /// <summary>Measures the actually inked pixels of a rendered string, for exact vertical centring.</summary>
        private static Rectangle GlyphInk(Font font, string text)
        {
            Size size = TextRenderer.MeasureText(text, font);
            // Both dimensions are at least 1, so an empty measurement still makes a valid bitmap.
            using (Bitmap bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height)))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // White text on black lets the red channel alone mark inked pixels; anything
                    // above 64 counts, which includes most anti-aliased edge pixels.
                    graphics.Clear(Color.Black);
                    TextRenderer.DrawText(graphics, text, font, Point.Empty, Color.White);
                }

                int top = bitmap.Height;
                int bottom = -1;
                int left = bitmap.Width;
                int right = -1;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        if (bitmap.GetPixel(x, y).R > 64)
                        {
                            if (y < top) top = y;
                            if (y > bottom) bottom = y;
                            if (x < left) left = x;
                            if (x > right) right = x;
                        }
                    }
                }

                // If nothing was inked, for example for a space, the whole bitmap is returned.
                // Otherwise the right and bottom are made exclusive, as Rectangle expects.
                return bottom < 0
                    ? new Rectangle(0, 0, bitmap.Width, bitmap.Height)
                    : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Bounds are computed once the handle exists; _ready is set after Activate so that
            // this activation churn cannot close the form.
            UpdateWindowBounds();
            Activate();
            _ready = true;
            // Icons load after the first show, so the menu appears without waiting on shell icon
            // lookups.
            LoadIconsAsync();
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Search mode gets the key first; a true result means it took the key.
            if (HandleSearchKeyDown(e))
                return;

            if (e.KeyCode == Keys.Escape)
            {
                // Outside search, Escape goes up one level, and closes the menu only at the top
                // level.
                if (_navStack.Count > 0)
                {
                    NavigateBack();
                    return;
                }
                Close();
            }
        }

        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                ActivateSelected();
                return;
            }

            // Backspace and Left both go up one level; this does nothing at the root.
            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left)
                NavigateBack();
        }

        private void ListBox_MouseWheel(object sender, MouseEventArgs e)
        {
            // Marking the wheel event handled stops the list's own scrolling, so the wheel moves
            // the selection instead.
            if (e is HandledMouseEventArgs handled)
                handled.Handled = true;

            // Wheel up (positive Delta) moves up. FindSelectable steps over separators and returns
            // null past either end, so the selection stays at the first or last item.
            int step = e.Delta > 0 ? -1 : 1;
            int? next = FindSelectable(_listBox.SelectedIndex + step, step);
            if (next.HasValue)
                _listBox.SelectedIndex = next.Value;
        }

        private void LoadShortcuts()
        {
            // With the file missing, the empty placeholder root stays in place and nothing is
            // shown.
            if (!File.Exists(App.ShortcutsPath))
            {
                ShowError("Shortcuts file not found:\n" + App.ShortcutsPath);
                return;
            }

            try
            {
                _rootFolder = ShortcutCache.GetRoot();
                // Folder icons are applied here only if an earlier load already cached them;
                // otherwise LoadIconsAsync fills them in after Shown.
                if (_folderIcon != null && _folderImage != null)
                    ApplyFolderIcons(_rootFolder.Children, _folderIcon, _folderImage);
                // An empty tree is reported but still shown, so the window still opens with its
                // minimum size.
                if (_rootFolder.Children.Count == 0)
                    ShowError("No shortcuts defined in Shortcuts.xml.");
                ShowFolder(_rootFolder, 0);
            }
            catch (Exception ex)
            {
                ShowError("Failed to read Shortcuts.xml:\n" + ex.Message);
            }
        }

        /// <summary>Loads the folder icon and missing item images on a worker thread, handing results to the UI thread.</summary>
        private void LoadIconsAsync()
        {
            // The node snapshot is taken on the UI thread before the worker starts; the worker
            // reads only this list.
            List<Node> allNodes = new List<Node>();
            CollectNodes(_rootFolder.Children, allNodes);
            bool needFolderIcon = _folderIcon == null || _folderImage == null;
            // Only nodes without an image yet are queued for loading.
            List<Node> pending = allNodes.Where(node => node.Image == null).ToList();
            // When nothing is missing, no worker task is started.
            if (!needFolderIcon && pending.Count == 0)
                return;

            Task.Run(() =>
            {
                if (needFolderIcon)
                {
                    Icon folderIcon = ShellIcons.GetFolderIcon();
                    if (folderIcon != null)
                    {
                        Bitmap folderImage = folderIcon.ToBitmap();
                        // The shared cache, the form's fields and the tree are updated only inside
                        // the UI-thread callback.
                        bool posted = TryUi(() =>
                        {
                            ShortcutCache.FolderIcon = folderIcon;
                            ShortcutCache.FolderImage = folderImage;
                            _folderIcon = folderIcon;
                            _folderImage = folderImage;
                            ApplyFolderIcons(_rootFolder.Children, folderIcon, folderImage);
                            // Back rows already in the list were made before the icon existed, so
                            // they are patched here in place.
                            foreach (object item in _listBox.Items)
                            {
                                if (item is BackNode back)
                                {
                                    back.Icon = folderIcon;
                                    back.Image = folderImage;
                                }
                            }
                            RepaintAll();
                        });
                        // A failed post means the form can no longer take work: the new icon and
                        // bitmap are disposed and the whole task stops, item images included.
                        if (!posted)
                        {
                            folderIcon.Dispose();
                            folderImage.Dispose();
                            return;
                        }
                    }
                }

                foreach (Node node in pending)
                {
                    // Skips nodes that received an image after the snapshot was taken.
                    if (node.Image != null)
                        continue;

                    // A configured image file is tried first; for shortcuts, the shell icon of the
                    // target path is the fallback, and that icon is disposed once it has been
                    // copied to a bitmap.
                    Image image = ShellIcons.LoadImageFile(node.ImagePath);
                    if (image == null && node is ShortcutNode shortcut)
                    {
                        Icon fileIcon = ShellIcons.GetFileIcon(shortcut.Path);
                        if (fileIcon != null)
                        {
                            image = fileIcon.ToBitmap();
                            fileIcon.Dispose();
                        }
                    }

                    if (image == null)
                        continue;

                    bool posted = TryUi(() =>
                    {
                        // Checked again on the UI thread; if another image got there first, this
                        // one is disposed rather than replacing it.
                        if (node.Image == null)
                        {
                            node.Image = image;
                            RepaintNode(node);
                            return;
                        }
                        image.Dispose();
                    });
                    if (!posted)
                    {
                        image.Dispose();
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// Depth-first, pre-order: each folder is added before its children. Separators and every
        /// other node type are included too.
        /// </summary>
        private static void CollectNodes(List<Node> items, List<Node> result)
        {
            foreach (Node node in items)
            {
                result.Add(node);
                if (node is FolderNode folder)
                    CollectNodes(folder.Children, result);
            }
        }

        /// <summary>
        /// Every folder in the subtree gets the shell folder icon. The shared bitmap is used as its
        /// image only when the folder has no image and no image path, so configured images keep
        /// priority.
        /// </summary>
        private static void ApplyFolderIcons(List<Node> items, Icon icon, Image image)
        {
            foreach (Node node in items)
            {
                if (node is FolderNode folder)
                {
                    folder.Icon = icon;
                    if (folder.Image == null && string.IsNullOrWhiteSpace(folder.ImagePath))
                        folder.Image = image;
                    ApplyFolderIcons(folder.Children, icon, image);
                }
            }
        }

        private void RepaintNode(Node node)
        {
            // The grid is repainted as a whole; the list repaints only the row showing the node,
            // and nothing if the node is not listed.
            if (_gridActive && _grid != null)
            {
                _grid.Invalidate();
                return;
            }

            int index = _listBox.Items.IndexOf(node);
            if (index >= 0)
                _listBox.Invalidate(_listBox.GetItemRectangle(index));
        }

        private void RepaintAll()
        {
            _listBox.Invalidate();
            _grid?.Invalidate();
        }

        /// <summary>Posts an action to the UI thread; false when the form can no longer accept it.</summary>
        private bool TryUi(Action action)
        {
            try
            {
                // BeginInvoke throws InvalidOperationException when the form has no window handle,
                // for example after it has closed. The caller then owns disposing what it meant to
                // hand over.
                BeginInvoke(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a 1 px border inside the client area; LayoutChildren insets the crumb by 1 px
            // so this border stays visible.
            e.Graphics.DrawRectangle(Theme.GetPen(Theme.Border), 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void ListBox_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // These heights match the sums in UpdateWindowBounds, so a window that is not capped
            // fits all rows with no scrollbar.
            e.ItemHeight = _listBox.Items[e.Index] is SeparatorNode ? SeparatorHeight : _config.LineSize;
        }

        private void ListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // An empty list can raise DrawItem with index -1.
            if (e.Index < 0)
                return;

            if (_listBox.Items[e.Index] is SeparatorNode)
            {
                e.Graphics.FillRectangle(Theme.GetBrush(_listBox.BackColor), e.Bounds);
                int middle = e.Bounds.Y + e.Bounds.Height / 2;
                // The separator line is inset 10 px on each side at the row's vertical middle.
                e.Graphics.DrawLine(Theme.GetPen(Theme.ItemSeparator), e.Bounds.X + 10, middle, e.Bounds.Right - 10, middle);
                return;
            }

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color back = selected ? Theme.SelectionBack : _listBox.BackColor;
            Color fore = selected ? Theme.SelectionFore : _listBox.ForeColor;
            e.Graphics.FillRectangle(Theme.GetBrush(back), e.Bounds);

            Node node = _listBox.Items[e.Index] as Node;
            int iconSize = _config.IconSize;
            // The icon sits 10 px from the left edge, centred vertically in the row.
            Rectangle iconRect = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + (e.Bounds.Height - iconSize) / 2, iconSize, iconSize);
            if (node?.Image != null)
            {
                // The Graphics object is shared with later drawing, so the interpolation mode is
                // restored after the scaled image is drawn.
                InterpolationMode previous = e.Graphics.InterpolationMode;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(node.Image, Theme.FitRect(node.Image.Size, iconRect));
                e.Graphics.InterpolationMode = previous;
            }
            else if (node?.Icon != null)
            {
                e.Graphics.DrawIcon(node.Icon, iconRect);
            }

            int textLeft = e.Bounds.X + 10 + iconSize + 10;
            int textRight = e.Bounds.Right - 10;
            if (node is FolderNode)
            {
                // Places the chevron so its visible right edge sits 10 px from the row's right
                // edge.
                int chevronX = e.Bounds.Right - 10 - _chevronInk.Right;
                // Centres the inked part of the glyph: a 24 px row with ink 10 px high starting at
                // glyph Y 4 gives row Y + 7 - 4 = Y + 3, so the ink spans Y + 7 to Y + 17.
                int chevronY = e.Bounds.Y + (e.Bounds.Height - _chevronInk.Height) / 2 - _chevronInk.Y;
                TextRenderer.DrawText(e.Graphics, "›", _chevronFont, new Point(chevronX, chevronY),
                    selected ? Theme.SelectionFore : Theme.FolderChevron);
                // Folder text stops before the chevron reserve so the ellipsis never overlaps the
                // chevron.
                textRight = e.Bounds.Right - _chevronReserve;
            }

            // The same ink-based centring as the chevron, using the measured "A".
            int textTop = e.Bounds.Y + (e.Bounds.Height - _textInk.Height) / 2 - _textInk.Y;
            string text = node?.ToString() ?? "";
            TextRenderer.DrawText(e.Graphics, text, _listBox.Font,
                new Rectangle(textLeft, textTop, textRight - textLeft, e.Bounds.Bottom - textTop),
                fore, TextFormatFlags.EndEllipsis);
        }

        private void ShowGrid(FolderNode folder, int selectIndex)
        {
            List<Node> items = new List<Node>();
            // A back tile comes first whenever the folder is nested, as in the list view.
            if (_navStack.Count > 0)
                items.Add(new BackNode { Icon = _folderIcon, Image = _folderImage });

            foreach (Node node in folder.Children)
            {
                if (!(node is SeparatorNode))
                    items.Add(node);
            }

            // Defaults are a size factor of 1 and 4 columns; IconSize 32 with factor 1.5 gives 48
            // px, and the size never drops below 8 px.
            float sizeFactor = folder.SizeFactor > 0f ? folder.SizeFactor : 1f;
            int iconSize = Math.Max(8, (int)Math.Round(_config.IconSize * sizeFactor));
            int columns = folder.Columns > 0 ? folder.Columns : 4;

            _gridActive = true;
            _listBox.Visible = false;
            DisposeGrid();
            _grid = new IconGrid { BackColor = _listBox.BackColor, ForeColor = _listBox.ForeColor };
            // Activation is deferred with BeginInvoke because navigating disposes this grid, which
            // must not happen inside its own event. The index is read before the deferral.
            _grid.NodeActivated += node =>
            {
                int index = _grid?.SelectedIndex ?? 0;
                BeginInvoke(new Action(() => ActivateNode(node, index)));
            };
            _grid.BackRequested += () => BeginInvoke(new Action(NavigateBack));
            _grid.Configure(items, columns, iconSize, folder.DisplayName, selectIndex);
            Controls.Add(_grid);
            _grid.Focus();
        }

        private void DisposeGrid()
        {
            if (_grid == null)
                return;

            Controls.Remove(_grid);
            _grid.Dispose();
            _grid = null;
        }

        private void ShowFolder(FolderNode folder, int selectIndex)
        {
            _currentFolder = folder;
            // The crumb is shown when the folder is nested, or at the root when the root has a
            // custom name.
            _showCrumb = _navStack.Count > 0 || HasCustomRootName;
            _pathLabel.Text = CurrentPathText();
            _pathLabel.Visible = _showCrumb;

            SuspendLayout();
            if (folder.IconsOnly)
                ShowGrid(folder, selectIndex);
            else
                ShowListItems(folder, selectIndex);
            ResumeLayout(true);

            UpdateWindowBounds();
            // After this layout pass, a second sizing and a full repaint are queued; BeginInvoke
            // needs a window handle, hence the check.
            if (IsHandleCreated)
                BeginInvoke(new Action(EnforceView));
        }

        private bool HasCustomRootName => _rootFolder.Name != "Root";

        /// <summary>
        /// The stack enumerates top first, so Reverse yields root to parent. For Root → Apps →
        /// Tools, the parts are Root, Apps; the placeholder root is skipped, Tools is added, and
        /// the result is "Apps\Tools".
        /// </summary>
        private string CurrentPathText()
        {
            if (_navStack.Count == 0)
                return HasCustomRootName ? _rootFolder.Name : "";

            List<string> parts = _navStack
                .Select(entry => entry.Folder)
                .Reverse()
                .Skip(HasCustomRootName ? 0 : 1)
                .Select(folder => folder.Name)
                .ToList();
            parts.Add(_currentFolder.Name);
            return string.Join("\\", parts);
        }

        private void EnforceView()
        {
            UpdateWindowBounds();
            if (_gridActive)
                _grid?.Refresh();
            else
                _listBox.Refresh();
            Refresh();
        }

        private void LayoutChildren()
        {
            int crumb = _showCrumb ? _crumbHeight : 0;
            // The label sits 1 px inside the border and collapses to zero height when hidden; the
            // content area starts directly below it.
            _pathLabel.SetBounds(1, 1, ClientSize.Width - 2, crumb);
            if (_showCrumb)
                _pathLabel.BringToFront();

            Rectangle content = new Rectangle(0, crumb, ClientSize.Width, ClientSize.Height - crumb);
            if (_gridActive)
            {
                if (_grid != null)
                {
                    _grid.Bounds = content;
                    _grid.Invalidate();
                }
            }
            else
            {
                _listBox.Bounds = content;
            }
        }

        private void ShowListItems(FolderNode folder, int selectIndex)
        {
            _listBox.BeginUpdate();
            _listBox.Items.Clear();
            // A back row is added first only below the root. Separators stay in the list, unlike
            // in the grid.
            if (_navStack.Count > 0)
                _listBox.Items.Add(new BackNode { Icon = _folderIcon, Image = _folderImage });
            foreach (Node node in folder.Children)
                _listBox.Items.Add(node);
            _listBox.EndUpdate();

            // The reset comes before selecting, so the SelectedIndexChanged raised by the
            // assignment treats the move as forward.
            _lastSelectedIndex = -1;
            if (_listBox.Items.Count > 0)
            {
                // A restored index beyond the end is clamped. If it lands on a separator, the
                // search runs forward first, then backward, and keeps the index if every item is a
                // separator.
                int index = Clamp(selectIndex, 0, _listBox.Items.Count - 1);
                if (_listBox.Items[index] is SeparatorNode)
                    index = FindSelectable(index, 1) ?? FindSelectable(index, -1) ?? index;
                _listBox.SelectedIndex = index;
            }

            _gridActive = false;
            DisposeGrid();
            _listBox.Visible = true;
            _listBox.Focus();
        }

        /// <summary>Sizes the window to its content and places it centred above the anchor point, inside the working area.</summary>
        private void UpdateWindowBounds()
        {
            Rectangle workArea = Screen.FromPoint(_anchor).WorkingArea;
            int crumb = _showCrumb ? _crumbHeight : 0;
            Size size;
            if (_gridActive && _grid != null)
            {
                Size preferred = _grid.PreferredGridSize;
                // The grid's preferred size plus the crumb height, limited to the working area.
                size = new Size(Math.Min(preferred.Width, workArea.Width), Math.Min(preferred.Height + crumb, workArea.Height));
            }
            else
            {
                // Adds the same per-row heights that MeasureItem returns.
                int height = 0;
                foreach (object item in _listBox.Items)
                    height += item is SeparatorNode ? SeparatorHeight : _config.LineSize;

                // Height is capped at MaxVisibleRows lines; when capped, the width grows by one
                // scrollbar so text is not covered. An empty list still gets one line of height.
                int maxHeight = App.MaxVisibleRows * _config.LineSize;
                int width = ComputeListWidth();
                if (height > maxHeight)
                    width += SystemInformation.VerticalScrollBarWidth;
                height = Math.Min(height, maxHeight);
                size = new Size(Math.Min(width, workArea.Width), Math.Max(height, _config.LineSize) + crumb);
            }

            // The window is centred horizontally on the anchor with its bottom edge at the anchor.
            // Math.Max makes a window wider than the work area pin to its left or top edge instead
            // of producing an inverted range.
            int x = _anchor.X - size.Width / 2;
            int y = _anchor.Y - size.Height;
            x = Clamp(x, workArea.Left, Math.Max(workArea.Left, workArea.Right - size.Width));
            y = Clamp(y, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - size.Height));
            SetBounds(x, y, size.Width, size.Height);
            LayoutChildren();
            Invalidate();
        }

        private int ComputeListWidth()
        {
            int width = App.MinWindowWidth;
            foreach (object item in _listBox.Items)
            {
                if (item is SeparatorNode)
                    continue;

                int textWidth = TextRenderer.MeasureText(item.ToString() ?? "", _listBox.Font).Width;
                int trailing = item is FolderNode ? _chevronReserve : 10;
                // Row width is 10 + icon + 10 + text + trailing + 2. With IconSize 24, text 120
                // and a folder reserve of 30, that gives 196; the result never drops below
                // MinWindowWidth.
                width = Math.Max(width, 10 + _config.IconSize + 10 + textWidth + trailing + 2);
            }

            if (_showCrumb)
                width = Math.Max(width, TextRenderer.MeasureText(_pathLabel.Text, _pathLabel.Font).Width + 22);

            return width;
        }

        /// <summary>
        /// Assumes min &lt;= max; callers guard this with Math.Max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        private int? FindSelectable(int from, int direction)
        {
            // Starts at from itself, not after it; returns null if from is out of range or only
            // separators lie in that direction.
            for (int i = from; i >= 0 && i < _listBox.Items.Count; i += direction)
            {
                if (!(_listBox.Items[i] is SeparatorNode))
                    return i;
            }
            return null;
        }

        private void ListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = _listBox.SelectedIndex;
            if (index >= 0 && _listBox.Items[index] is SeparatorNode)
            {
                // Skip over separators in the direction the selection was moving.
                int step = index >= _lastSelectedIndex ? 1 : -1;
                int? target = FindSelectable(index + step, step) ?? FindSelectable(index - step, -step);
                if (target.HasValue)
                {
                    _listBox.SelectedIndex = target.Value;
                    return;
                }
            }
            _lastSelectedIndex = index;
        }

        private void ActivateSelected()
        {
            ActivateNode(_listBox.SelectedItem as Node, _listBox.SelectedIndex);
        }

        private void ActivateNode(Node node, int currentIndex)
        {
            if (node is BackNode)
            {
                NavigateBack();
                return;
            }

            if (node is FolderNode folder)
            {
                // Stores the current folder and the clicked index so NavigateBack can restore the
                // selection.
                _navStack.Push((_currentFolder, currentIndex));
                ShowFolder(folder, 0);
                return;
            }

            if (node is ShortcutNode shortcut)
            {
                Launch(shortcut);
                return;
            }

            if (node is ClipboardNode clipboard)
                CopyToClipboard(clipboard);
        }

        private void CopyToClipboard(ClipboardNode item)
        {
            try
            {
                // Empty text clears the clipboard instead of setting an empty string. The menu
                // closes only on success; a clipboard error is shown and the menu stays open.
                if (item.Text.Length > 0)
                    Clipboard.SetText(item.Text);
                else
                    Clipboard.Clear();
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Could not copy \"" + item.Name + "\" to the clipboard:\n" + ex.Message);
            }
        }

        private void NavigateBack()
        {
            // Does nothing at the root.
            if (_navStack.Count == 0)
                return;

            (FolderNode folder, int index) = _navStack.Pop();
            ShowFolder(folder, index);
        }

        private void Launch(ShortcutNode item)
        {
            // Holding Ctrl reveals the target in Explorer instead of launching it.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                RevealInExplorer(item);
                return;
            }

            try
            {
                // Environment variables are expanded in the path and the start-in folder, but not
                // in the arguments. Shell execute lets documents and folders open with their
                // associated program.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Environment.ExpandEnvironmentVariables(item.Path),
                    Arguments = item.Arguments,
                    UseShellExecute = true
                };
                if (!string.IsNullOrWhiteSpace(item.StartIn))
                    startInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(item.StartIn);
                Process.Start(startInfo);
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Could not launch \"" + item.Name + "\":\n" + ex.Message);
            }
        }

        private void RevealInExplorer(ShortcutNode item)
        {
            try
            {
                string path = Environment.ExpandEnvironmentVariables(item.Path);
                // A .lnk is resolved to its target; if resolution returns empty, the .lnk path
                // itself is used.
                if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    string target = ResolveLnkTarget(path);
                    if (target.Length > 0)
                        path = target;
                }

                if (File.Exists(path))
                {
                    // /select opens the parent folder with the file highlighted; a directory
                    // target is opened directly instead.
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
                }
                else if (Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + path + "\"", UseShellExecute = true });
                }
                else
                {
                    ShowError("Could not locate the target of \"" + item.Name + "\":\n" + path);
                    return;
                }
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Could not open Explorer for \"" + item.Name + "\":\n" + ex.Message);
            }
        }

        /// <summary>Reads a .lnk file's target through the Windows Script Host; empty on any failure.</summary>
        private static string ResolveLnkTarget(string lnkPath)
        {
            object shell = null;
            object shortcut = null;
            try
            {
                Type shellType = App.ShellType();
                if (shellType == null)
                    return "";

                shell = Activator.CreateInstance(shellType);
                if (shell == null)
                    return "";

                // The script host's shell object is late-bound through dynamic. Both COM objects
                // are released in finally, the shortcut before the shell, even when an exception
                // occurs.
                shortcut = ((dynamic)shell).CreateShortcut(lnkPath);
                object targetPath = shortcut == null ? null : ((dynamic)shortcut).TargetPath;
                return (targetPath as string ?? "").Trim();
            }
            catch
            {
                return "";
            }
            finally
            {
                if (shortcut != null)
                    App.ReleaseShellObject(shortcut);
                if (shell != null)
                    App.ReleaseShellObject(shell);
            }
        }

        private void ShowError(string message)
        {
            // The flag is held for the whole modal display; afterwards the menu is reactivated so
            // it keeps focus and still closes when clicked away from.
            _suppressClose = true;
            MessageBox.Show(this, message, "RetroStart", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            _suppressClose = false;
            Activate();
        }

        private void HandleSearchKeyPress(KeyPressEventArgs e)
        {
            // Control characters such as Backspace, Enter and Escape are left to the KeyDown
            // handlers; any printable character inserts at the cursor and turns search on.
            if (char.IsControl(e.KeyChar))
                return;

            _searchText = _searchText.Insert(_searchCursor, e.KeyChar.ToString());
            _searchCursor++;
            _searchActive = true;
            e.Handled = true;
            UpdateSearchResults();
        }

        private bool HandleSearchKeyDown(KeyEventArgs e)
        {
            // Outside search mode, no key is consumed here.
            if (!_searchActive)
                return false;

            switch (e.KeyCode)
            {
                case Keys.Left:
                    // Left and Right move only the caret shown in the crumb; the results do not
                    // change.
                    if (_searchCursor > 0)
                        _searchCursor--;
                    _pathLabel.Text = SearchDisplayText();
                    e.Handled = true;
                    return true;

                case Keys.Right:
                    if (_searchCursor < _searchText.Length)
                        _searchCursor++;
                    _pathLabel.Text = SearchDisplayText();
                    e.Handled = true;
                    return true;

                case Keys.Back:
                    // Backspace removes the character before the caret and Delete the one after
                    // it; emptying the text leaves search mode.
                    if (_searchCursor > 0)
                    {
                        _searchText = _searchText.Remove(_searchCursor - 1, 1);
                        _searchCursor--;
                    }
                    AfterSearchEdit();
                    e.Handled = true;
                    return true;

                case Keys.Delete:
                    if (_searchCursor < _searchText.Length)
                        _searchText = _searchText.Remove(_searchCursor, 1);
                    AfterSearchEdit();
                    e.Handled = true;
                    return true;

                case Keys.Enter:
                    {
                        // Enter acts only on shortcut and clipboard results. SuppressKeyPress
                        // stops the key from producing a KeyPress character afterwards.
                        if (_listBox.SelectedItem is ShortcutNode shortcut)
                            Launch(shortcut);
                        else if (_listBox.SelectedItem is ClipboardNode clipboard)
                            CopyToClipboard(clipboard);
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        return true;
                    }

                case Keys.Escape:
                    // Escape leaves search mode but does not close the form or go up a level.
                    ExitSearch();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    return true;

                default:
                    // Other keys, such as Up and Down, stay with the list so the selection can
                    // move through the results.
                    return false;
            }
        }

        private void AfterSearchEdit()
        {
            if (_searchText.Length == 0)
            {
                ExitSearch();
                return;
            }
            UpdateSearchResults();
        }

        private string SearchDisplayText()
        {
            // Marks the caret with a bar: "note" with the cursor at 2 shows "no|te".
            return _searchText.Insert(_searchCursor, "|");
        }

        /// <summary>Lists every launchable or copyable entry under the current folder whose name contains the search text.</summary>
        private void UpdateSearchResults()
        {
            _showCrumb = true;
            _pathLabel.Text = SearchDisplayText();
            _pathLabel.Visible = true;

            List<Node> candidates = new List<Node>();
            // Searches the subtree of the folder that was open when the search began; search never
            // changes _currentFolder.
            CollectNodes(_currentFolder.Children, candidates);

            SuspendLayout();
            // Results always show as a list, even when the current folder uses the grid.
            _gridActive = false;
            DisposeGrid();
            _listBox.BeginUpdate();
            _listBox.Items.Clear();
            foreach (Node node in candidates)
            {
                bool searchable = node is ShortcutNode || node is ClipboardNode;
                // Folders and separators never match; the match is a case-insensitive substring of
                // the name.
                if (searchable && node.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    _listBox.Items.Add(node);
            }
            _listBox.EndUpdate();

            _lastSelectedIndex = -1;
            if (_listBox.Items.Count > 0)
                _listBox.SelectedIndex = 0;
            _listBox.Visible = true;
            _listBox.Focus();
            ResumeLayout(true);
            UpdateWindowBounds();
        }

        private void ExitSearch()
        {
            _searchActive = false;
            _searchText = "";
            _searchCursor = 0;
            // Returns to the folder's own view with the first item selected; the selection from
            // before the search is not restored.
            ShowFolder(_currentFolder, 0);
        }
    }
}
