/*
 * Edits a tree of menu entries (shortcuts, folders, separators and clipboard items) read from the
 * shortcuts XML file, along with a few display settings from the config XML file, and writes both
 * back. The constructor builds a split layout: the tree on the left, and on the right a panel of
 * edit rows that are shown or hidden according to the selected entry's kind. Each tree node
 * carries an Entry in its Tag. Selecting a node copies that entry into the boxes through
 * LoadFields, and edits in the boxes flow back through ApplyField, which is muted while LoadFields
 * runs. Toolbar actions, drag and drop, and the Start Menu import rearrange nodes and set the
 * unsaved-changes flag that the closing prompt checks. Save serialises the tree recursively,
 * writes the settings and reloads the app config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace RetroStart
{
    /// <summary>
    /// The tree has a single top-level node, the root folder created by LoadTree. Remove,
    /// Duplicate, Move and dragging all refuse to act on it, and ClearAll only empties its
    /// children, so RootTreeNode can keep reading Nodes[0].
    /// </summary>
    public class ConfigForm : Form
    {
        /// <summary>
        /// Every node's Tag holds the Entry it edits, and the node text is derived from that entry
        /// by Title.
        /// </summary>
        private readonly TreeView _tree;
        /// <summary>
        /// Full-width rows have a caption above a box and optional picker buttons. They are kept in
        /// _rows for LayoutRows and stacked by ReflowFields.
        /// </summary>
        private readonly FieldRow _nameRow;
        private readonly FieldRow _pathRow;
        private readonly FieldRow _argsRow;
        private readonly FieldRow _startInRow;
        private readonly FieldRow _clipTextRow;
        private readonly FieldRow _imageRow;
        /// <summary>
        /// One-line caption-and-box rows. Columns and Size Factor belong to the selected folder
        /// entry; Text Size, Line Size and Icon Size belong to the config file.
        /// </summary>
        private readonly SmallRow _columnsRow;
        private readonly SmallRow _sizeFactorRow;
        private readonly SmallRow _textSizeRow;
        private readonly SmallRow _lineSizeRow;
        private readonly SmallRow _iconSizeRow;
        /// <summary>
        /// Shortcuts to each row's Box, so event handlers can reach the text without going through
        /// the row.
        /// </summary>
        private readonly TextBox _nameBox;
        private readonly TextBox _pathBox;
        private readonly TextBox _argsBox;
        private readonly TextBox _startInBox;
        private readonly TextBox _clipTextBox;
        private readonly TextBox _imageBox;
        private readonly CheckBox _iconsOnlyBox;
        private readonly CheckBox _displayNameBox;
        private readonly TextBox _columnsBox;
        private readonly TextBox _sizeFactorBox;
        private readonly TextBox _textSizeBox;
        private readonly TextBox _lineSizeBox;
        private readonly TextBox _iconSizeBox;
        private readonly CheckBox _darkThemeBox;
        /// <summary>
        /// Kept as a field so ReflowFields can move it when the item rows above it collapse.
        /// </summary>
        private readonly Label _settingsHeader;
        /// <summary>
        /// A 2-pixel-high label used as a horizontal line. LayoutRows stretches it to the panel
        /// width.
        /// </summary>
        private readonly Label _configRule;
        /// <summary>
        /// Filled only by AddField, so SmallRows are never stretched by LayoutRows.
        /// </summary>
        private readonly List<FieldRow> _rows = new List<FieldRow>();
        /// <summary>
        /// Snapshot of App.Config taken at construction. It sets the form font size and the initial
        /// values of the settings boxes.
        /// </summary>
        private readonly AppConfig _config;

        /// <summary>
        /// Tells ReflowFields whether to reserve a line for the Icons Only and Display Name check
        /// boxes. LoadFields sets it to true only for folder entries.
        /// </summary>
        private bool _folderChecksShown = true;
        /// <summary>
        /// Raised while LoadFields fills the boxes. Those assignments still raise TextChanged and
        /// CheckedChanged, but ApplyField ignores them; without the flag, every selection change
        /// would write the values back and set _dirty.
        /// </summary>
        private bool _suppressFieldEvents;
        /// <summary>
        /// Set by every edit, move and structural change, cleared only by a successful Save, and
        /// read by the FormClosing prompt.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// Builds every control from top to bottom with a running y, wires the events, applies the
        /// theme, and then loads the tree before the fields, because LoadFields reads the selection
        /// that LoadTree sets.
        /// </summary>
        public ConfigForm()
        {
            _config = App.Config;
            // Every spacing below is derived from Font.Height, so the whole layout scales with the
            // configured text size.
            Font = new Font(App.UiFontName, _config.TextSize);

            Text = "RetroStart " + App.Version + " - Edit Shortcuts";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterScreen;

            int rowHeight = Font.Height;

            // 85% of the working area, with a quarter of it as the minimum.
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // For example, a 1920×1040 working area gives a 1632×884 window with a minimum of
            // 480×260.
            Size = new Size(work.Width * 85 / 100, work.Height * 85 / 100);
            MinimumSize = new Size(work.Width / 4, work.Height / 4);

            // Raise once on open, so the form appears in front of the main window.
            Shown += delegate
            {
                // Setting TopMost and clearing it straight away brings the window to the top of
                // the z-order without leaving it pinned above other windows.
                TopMost = true;
                TopMost = false;
                Activate();
            };

            // ---------------- Layout ----------------

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            // With the tree panel fixed, resizing the form changes only the width of the field
            // panel, which form.Resize passes on to LayoutRows.
            split.FixedPanel = FixedPanel.Panel1;
            _tree = new TreeView();
            _tree.Dock = DockStyle.Fill;
            // Keeps the selected node highlighted while focus is in one of the edit boxes.
            _tree.HideSelection = false;
            _tree.LabelEdit = false;
            _tree.AllowDrop = true;
            // AfterSelect also fires when code assigns SelectedNode, so adding, moving,
            // duplicating and dropping nodes all reload the fields this way.
            _tree.AfterSelect += delegate { LoadFields(); };
            _tree.ItemDrag += TreeItemDrag;
            _tree.DragOver += TreeDragOver;
            _tree.DragDrop += TreeDragDrop;
            // Removes the insert line and the folder highlight when the cursor leaves the tree
            // mid-drag.
            _tree.DragLeave += delegate { ClearDropFeedback(); };
            split.Panel1.Controls.Add(_tree);

            // Despite its name, this is the right-hand splitter panel, not the Form itself.
            SplitterPanel form = split.Panel2;
            int y = rowHeight;
            _nameRow = AddField(form, "Name", ref y);
            _nameBox = _nameRow.Box;
            // Pickers are given in order from left to right. LayoutRows places them from the right
            // edge, so Folder ends up rightmost and File sits next to it.
            _pathRow = AddField(form, "Path", ref y,
                Tuple.Create<string, Func<TextBox, string>>("File", PickFile),
                Tuple.Create<string, Func<TextBox, string>>("Folder", PickFolder));
            _pathBox = _pathRow.Box;
            _argsRow = AddField(form, "Arguments", ref y);
            _argsBox = _argsRow.Box;
            _startInRow = AddField(form, "Start In", ref y,
                Tuple.Create<string, Func<TextBox, string>>("Folder", PickFolder));
            _startInBox = _startInRow.Box;
            _clipTextRow = AddField(form, "Clipboard Text (copied when the item is pressed)", ref y);
            _clipTextBox = _clipTextRow.Box;
            _imageRow = AddField(form, "Image (optional, replaces the icon)", ref y,
                Tuple.Create<string, Func<TextBox, string>>("File", PickImage));
            _imageBox = _imageRow.Box;

            _iconsOnlyBox = new CheckBox();
            _iconsOnlyBox.Text = "Icons Only (folders: show contents as an icon grid)";
            // The same left margin as AddField uses, so the check boxes line up with the row
            // captions.
            _iconsOnlyBox.Left = rowHeight / 2 + 4;
            _iconsOnlyBox.Top = y;
            _iconsOnlyBox.AutoSize = true;
            _iconsOnlyBox.CheckedChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.IconsOnly = _iconsOnlyBox.Checked; }, false);
            };
            form.Controls.Add(_iconsOnlyBox);

            // "Display Name" follows "Icons Only" three line heights to its right.
            _displayNameBox = new CheckBox();
            _displayNameBox.Text = "Display Name";
            // Sits after the measured width of the first check box's text plus three line heights.
            // With a 20-pixel line and 300 pixels of text this is 10 + 4 + 300 + 60 = 374.
            _displayNameBox.Left = rowHeight / 2 + 4 + TextRenderer.MeasureText(_iconsOnlyBox.Text, Font).Width + rowHeight * 3;
            _displayNameBox.Top = y;
            _displayNameBox.AutoSize = true;
            _displayNameBox.CheckedChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.DisplayName = _displayNameBox.Checked; }, false);
            };
            form.Controls.Add(_displayNameBox);
            // A line and a half, the same step ReflowFields takes for this check box line.
            y += rowHeight + rowHeight / 2;
            _columnsRow = AddSmallField(form, "Columns", ref y);
            _columnsBox = _columnsRow.Box;
            // Columns and Size Factor are stored as raw text. Nothing here parses them;
            // AddFolderAttributes only trims them when saving.
            _columnsBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.Columns = _columnsBox.Text; }, false);
            };
            _sizeFactorRow = AddSmallField(form, "Size Factor", ref y);
            _sizeFactorBox = _sizeFactorRow.Box;
            _sizeFactorBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.SizeFactor = _sizeFactorBox.Text; }, false);
            };
            // Half a line of space before the rule, matching the gap in ReflowFields.
            y += rowHeight / 2;

            // Separator between the item settings and the Config.xml settings.
            _configRule = new Label();
            _configRule.Left = rowHeight / 2 + 4;
            _configRule.Top = y;
            _configRule.Height = 2;
            // A placeholder width; LayoutRows sets the real width once the panel has its size.
            _configRule.Width = 100;
            _configRule.BackColor = Theme.ToolbarSeparator;
            // Tagged the same way as the labels from MakeToolbarSeparator.
            _configRule.Tag = "sep";
            form.Controls.Add(_configRule);
            // Steps past the rule plus half a line, as ReflowFields also does.
            y += rowHeight / 2 + 2;

            _settingsHeader = AddHeader(form, "Settings (Config.xml)", ref y);
            _textSizeRow = AddSmallField(form, "Text Size", ref y);
            _textSizeBox = _textSizeRow.Box;
            // These settings boxes are filled before their TextChanged handlers are attached
            // below, so the initial values do not mark the form dirty.
            _textSizeBox.Text = _config.TextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _lineSizeRow = AddSmallField(form, "Line Size", ref y);
            _lineSizeBox = _lineSizeRow.Box;
            _lineSizeBox.Text = _config.LineSize.ToString();
            _iconSizeRow = AddSmallField(form, "Icon Size", ref y);
            _iconSizeBox = _iconSizeRow.Box;
            _iconSizeBox.Text = _config.IconSize.ToString();
            // Settings changes count as unsaved edits.
            _textSizeBox.TextChanged += delegate { _dirty = true; };
            _lineSizeBox.TextChanged += delegate { _dirty = true; };
            _iconSizeBox.TextChanged += delegate { _dirty = true; };
            _darkThemeBox = new CheckBox();
            _darkThemeBox.Text = "Dark Theme";
            _darkThemeBox.Left = rowHeight / 2 + 4;
            _darkThemeBox.Top = y;
            _darkThemeBox.AutoSize = true;
            // Checked is set before CheckedChanged is hooked, for the same reason as the settings
            // boxes.
            _darkThemeBox.Checked = _config.DarkTheme;
            _darkThemeBox.CheckedChanged += delegate { _dirty = true; };
            form.Controls.Add(_darkThemeBox);
            form.Resize += delegate { LayoutRows(); };

            Load += delegate
            {
                // Set in Load, when the split container has its final size: 16 line heights, for
                // example 320 pixels at a 20-pixel line.
                split.SplitterDistance = rowHeight * 16;
                LayoutRows();
            };

            _nameBox.TextChanged += delegate
            {
                // Only the name handler passes true, because Name is the only field that Title
                // shows in the tree.
                ApplyField(delegate(Entry e) { e.Name = _nameBox.Text; }, true);
            };
            _pathBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.Path = _pathBox.Text; }, false);
            };
            _argsBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.Args = _argsBox.Text; }, false);
            };
            _startInBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.StartIn = _startInBox.Text; }, false);
            };
            _clipTextBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.Text = _clipTextBox.Text; }, false);
            };
            _imageBox.TextChanged += delegate
            {
                ApplyField(delegate(Entry e) { e.Image = _imageBox.Text; }, false);
            };

            FlowLayoutPanel addBar = new FlowLayoutPanel();
            addBar.Dock = DockStyle.Top;
            addBar.AutoSize = true;
            addBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            addBar.Padding = new Padding(4);
            // Each add button passes a fresh Entry; AddEntry decides where it goes based on the
            // current selection.
            addBar.Controls.Add(MakeButton("Add Shortcut", delegate { AddEntry(new Entry { Kind = EntryKind.Shortcut, Name = "New Shortcut" }); }));
            addBar.Controls.Add(MakeButton("Add Folder", delegate { AddEntry(new Entry { Kind = EntryKind.Folder, Name = "New Folder" }); }));
            addBar.Controls.Add(MakeButton("Add Separator", delegate { AddEntry(new Entry { Kind = EntryKind.Separator }); }));
            addBar.Controls.Add(MakeButton("Add Clipboard", delegate { AddEntry(new Entry { Kind = EntryKind.Clipboard, Name = "New Clipboard" }); }));
            addBar.Controls.Add(MakeToolbarSeparator());
            addBar.Controls.Add(MakeButton("Duplicate", delegate { DuplicateSelected(); }));
            addBar.Controls.Add(MakeButton("Remove", delegate { RemoveSelected(); }));
            addBar.Controls.Add(MakeToolbarSeparator());
            // −1 and 1 swap the selected node with its previous or next sibling.
            addBar.Controls.Add(MakeButton("Up", delegate { MoveSelected(-1); }));
            addBar.Controls.Add(MakeButton("Down", delegate { MoveSelected(1); }));

            // One row: the utility/save actions on the left, the links on the right.
            Panel buttonsBottom = new Panel();
            buttonsBottom.Dock = DockStyle.Top;
            FlowLayoutPanel bottomLeft = new FlowLayoutPanel();
            bottomLeft.AutoSize = true;
            bottomLeft.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomLeft.WrapContents = false;
            bottomLeft.Padding = new Padding(4);
            bottomLeft.Location = Point.Empty;
            bottomLeft.Controls.Add(MakeButton("Clear", delegate { ClearAll(); }));
            bottomLeft.Controls.Add(MakeButton("Import", delegate { ImportStartMenu(); }));
            bottomLeft.Controls.Add(MakeButton("Sort", delegate { SortAll(); }));
            bottomLeft.Controls.Add(MakeToolbarSeparator());
            bottomLeft.Controls.Add(MakeButton("Save", delegate { Save(); }));
            bottomLeft.Controls.Add(MakeToolbarSeparator());
            // Only sets the App flag and disables the button so it cannot be pressed twice; the
            // form itself stays open.
            bottomLeft.Controls.Add(MakeButton("Close Process", delegate(object sender, EventArgs _)
            {
                App.CloseProcessRequested = true;
                Button button = sender as Button;
                if (button != null)
                {
                    button.Enabled = false;
                }
            }));

            FlowLayoutPanel bottomRight = new FlowLayoutPanel();
            bottomRight.AutoSize = true;
            bottomRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomRight.WrapContents = false;
            bottomRight.Padding = new Padding(4);
            bottomRight.Controls.Add(MakeButton("ReadMe", delegate { App.OpenUrl(System.IO.Path.Combine(App.BaseDirectory, "ReadMe.txt")); }));
            bottomRight.Controls.Add(MakeButton("Folder", delegate { App.OpenUrl(App.DataDirectory); }));
            bottomRight.Controls.Add(MakeButton("dev.example", delegate { App.OpenUrl("https://dev.example/rs"); }));

            buttonsBottom.Controls.Add(bottomLeft);
            buttonsBottom.Controls.Add(bottomRight);

            // The bar is as tall as the taller of the two flows. The right flow sits at the right
            // edge but never starts before the left flow ends. With an 800-pixel bar, a left flow
            // ending at 500 and a 250-pixel right flow, x = max(500, 550) = 550. At a width of
            // 600, x = max(500, 350) = 500, so it runs past the edge instead of overlapping.
            Action layoutBottom = delegate
            {
                buttonsBottom.Height = Math.Max(bottomLeft.Height, bottomRight.Height);
                bottomRight.Location = new Point(Math.Max(bottomLeft.Right, buttonsBottom.ClientSize.Width - bottomRight.Width), 0);
            };
            buttonsBottom.Resize += delegate { layoutBottom(); };
            bottomLeft.Resize += delegate { layoutBottom(); };
            bottomRight.Resize += delegate { layoutBottom(); };
            // Runs once now so the bar has a height before the first resize event arrives.
            layoutBottom();

            Controls.Add(split);
            // Docking works from the last-added control backward: addBar takes the top edge first,
            // buttonsBottom docks under it, and split fills what is left.
            Controls.Add(buttonsBottom);
            Controls.Add(addBar); // Add goes last so it stays pinned to the top.

            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Yes saves and lets the close go ahead, No closes without saving, and Cancel
                // keeps the form open. Without unsaved changes it simply closes.
                if (_dirty)
                {
                    DialogResult result = MessageBox.Show(this, "Save changes?", "RetroStart",
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        Save();
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        e.Cancel = true;
                    }
                }
            };

            if (Theme.Dark)
            {
                // Runs after every control has been added to the form.
                Theme.ApplyDark(this);
            }
            // Must come before LoadFields, which reads the root selection that LoadTree sets.
            LoadTree();
            LoadFields();
        }

        /// <summary>
        /// Empties the root after confirmation. The root entry itself, with its name, image and
        /// folder settings, is kept.
        /// </summary>
        private void ClearAll()
        {
            // Nothing to clear, so no prompt is shown.
            if (RootTreeNode.Nodes.Count == 0)
            {
                return;
            }
            if (MessageBox.Show(this, "Remove all shortcuts, separators and folders?", "RetroStart",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _tree.BeginUpdate();
            RootTreeNode.Nodes.Clear();
            _tree.EndUpdate();
            _tree.SelectedNode = RootTreeNode;
            _dirty = true;
            LoadFields();
        }

        /// <summary>
        /// Merges the per-user and all-users Start Menu program folders into the root. One shell
        /// object is created for the whole import, passed down the recursion for reading .lnk
        /// files, and released in finally.
        /// </summary>
        private void ImportStartMenu()
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            if (MessageBox.Show(this,
                "Import folders and shortcuts from the Start Menu (current user and all users)?\n\n" + user + "\n" + common,
                "RetroStart", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // Stops only when neither folder exists; if just one is present, that one is imported.
            if (!Directory.Exists(user) && !Directory.Exists(common))
            {
                MessageBox.Show(this, "Start Menu folders not found:\n" + user + "\n" + common,
                    "RetroStart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Type shellType = App.ShellType();
            // When no shell type is available, shell stays null and imported .lnk entries keep the
            // shortcut file itself as their Path.
            object shell = shellType != null ? Activator.CreateInstance(shellType) : null;

            _tree.BeginUpdate();
            try
            {
                // New top-level folders and shortcuts are appended after the existing children, so
                // Nodes[before] is the first of them. With 5 children before and 3 added, index 5
                // is selected. If the import only merged into existing folders, the root is
                // selected instead.
                int before = RootTreeNode.Nodes.Count;
                bool changed = false;
                if (Directory.Exists(user))
                {
                    // The user folder goes first. Because matching folder and shortcut names are
                    // merged or skipped, a same-named item under the all-users folder does not
                    // create a second copy.
                    changed |= ImportDirectory(user, RootTreeNode.Nodes, shell);
                }
                if (Directory.Exists(common))
                {
                    changed |= ImportDirectory(common, RootTreeNode.Nodes, shell);
                }
                if (changed)
                {
                    RootTreeNode.Expand();
                    _tree.SelectedNode = RootTreeNode.Nodes.Count > before ? RootTreeNode.Nodes[before] : RootTreeNode;
                    _dirty = true;
                }
            }
            finally
            {
                _tree.EndUpdate();
                if (shell != null)
                {
                    App.ReleaseShellObject(shell);
                }
            }
            LoadFields();
        }

        /// <summary>
        /// Adds one directory's folders and shortcuts to target and returns true if anything was
        /// added anywhere below it. A directory that cannot be listed adds nothing and returns
        /// false.
        /// </summary>
        private static bool ImportDirectory(string dir, TreeNodeCollection target, object shell)
        {
            string[] subDirs;
            string[] files;
            try
            {
                subDirs = Directory.GetDirectories(dir);
                files = Directory.GetFiles(dir);
            }
            catch
            {
                return false;
            }

            bool changed = false;
            // Subfolders are visited in case-insensitive name order and appended in that order
            // after any nodes already in target.
            foreach (string sub in subDirs.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(sub) ?? "(unnamed)";
                // A folder with the same name, compared case-insensitively, is filled in
                // recursively instead of being added a second time.
                TreeNode existing = FindFolder(target, name);
                if (existing != null)
                {
                    changed |= ImportDirectory(sub, existing.Nodes, shell);
                    continue;
                }
                Entry entry = new Entry { Kind = EntryKind.Folder, Name = name };
                TreeNode folderNode = new TreeNode(Title(entry)) { Tag = entry };
                // The new folder is filled before it is attached, and it is added only if it ended
                // up with children, so Start Menu folders with no shortcuts anywhere below them
                // are dropped. The return value is not needed here because the child count
                // decides.
                ImportDirectory(sub, folderNode.Nodes, shell);
                if (folderNode.Nodes.Count > 0)
                {
                    target.Add(folderNode);
                    changed = true;
                }
            }

            foreach (string file in files.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Only .lnk and .url files become entries; every other file type is skipped.
                if (ext != ".lnk" && ext != ".url")
                {
                    continue;
                }
                string name = Path.GetFileNameWithoutExtension(file);
                // A shortcut with the same name, compared case-insensitively, already in this
                // collection is skipped. Folders and clipboard items with that name do not block
                // it.
                if (HasShortcut(target, name))
                {
                    continue;
                }
                // Path starts as the shortcut file itself. ReadLnk replaces it with the link's
                // target when one can be read, and .url files always keep the file path.
                Entry entry = new Entry { Kind = EntryKind.Shortcut, Name = name, Path = file };
                if (ext == ".lnk" && shell != null)
                {
                    ReadLnk(file, entry, shell);
                }
                target.Add(new TreeNode(Title(entry)) { Tag = entry });
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Sorts the whole tree after confirmation. Nodes are moved rather than recreated, so the
        /// same node objects stay valid and the previous selection can be restored.
        /// </summary>
        private void SortAll()
        {
            if (RootTreeNode.Nodes.Count == 0)
            {
                return;
            }
            if (MessageBox.Show(this, "Sort all folders and shortcuts by name, with folders first?", "RetroStart",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            TreeNode selected = _tree.SelectedNode;
            _tree.BeginUpdate();
            try
            {
                SortNodes(RootTreeNode);
            }
            finally
            {
                _tree.EndUpdate();
            }
            // Falls back to the root when nothing was selected.
            _tree.SelectedNode = selected ?? RootTreeNode;
            _dirty = true;
            LoadFields();
        }

        /// <summary>
        /// Orders each level with folders first, then by name ignoring case, and recurses into
        /// folders only. OrderBy is stable, so equal names keep their order. Separators have an
        /// empty Name and sort to the front of the non-folder group. For example, [b, Z folder, a,
        /// A folder] becomes [A folder, Z folder, a, b].
        /// </summary>
        private static void SortNodes(TreeNode parent)
        {
            TreeNode[] sorted = parent.Nodes.Cast<TreeNode>()
                .OrderBy(n => (n.Tag as Entry)?.Kind == EntryKind.Folder ? 0 : 1)
                .ThenBy(n => (n.Tag as Entry)?.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Clear detaches the nodes and AddRange reattaches the same objects in the new order.
            parent.Nodes.Clear();
            parent.Nodes.AddRange(sorted);
            foreach (TreeNode node in sorted)
            {
                if ((node.Tag as Entry)?.Kind == EntryKind.Folder)
                {
                    SortNodes(node);
                }
            }
        }

        /// <summary>
        /// Returns the first folder node in target whose name matches ignoring case, or null. Only
        /// the direct children are searched.
        /// </summary>
        private static TreeNode FindFolder(TreeNodeCollection target, string name)
        {
            foreach (TreeNode node in target)
            {
                Entry entry = node.Tag as Entry;
                if (entry != null && entry.Kind == EntryKind.Folder && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Like FindFolder, but matches only Shortcut entries, so a folder or clipboard item with
        /// that name does not count.
        /// </summary>
        private static bool HasShortcut(TreeNodeCollection target, string name)
        {
            foreach (TreeNode node in target)
            {
                Entry entry = node.Tag as Entry;
                if (entry != null && entry.Kind == EntryKind.Shortcut && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Reads a .lnk through WScript.Shell (late-bound, no extra reference).
        private static void ReadLnk(string file, Entry entry, object shell)
        {
            object shortcut = null;
            try
            {
                // CreateShortcut with an existing .lnk path returns an object whose properties
                // describe that link; it is called by name through reflection.
                shortcut = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { file });
                if (shortcut == null)
                {
                    return;
                }
                // Each property goes through ReadProperty, so one that fails to read becomes ""
                // while the others are still read.
                string target = ReadProperty(() => shortcut.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string);
                // An empty target keeps the default Path, the .lnk file itself; Args and StartIn
                // are assigned even when empty.
                if (target.Length > 0)
                {
                    entry.Path = target;
                }
                entry.Args = ReadProperty(() => shortcut.GetType().InvokeMember("Arguments",
                    System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string);
                entry.StartIn = ReadProperty(() => shortcut.GetType().InvokeMember("WorkingDirectory",
                    System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string);
            }
            catch
            {
                // Unreadable shortcut: the name and default target are kept.
            }
            finally
            {
                // The shortcut object is released whether or not reading succeeded.
                if (shortcut != null)
                {
                    App.ReleaseShellObject(shortcut);
                }
            }
        }

        /// <summary>
        /// Runs the read and returns its trimmed result, with null and any exception both turned
        /// into "", so callers never get null.
        /// </summary>
        private static string ReadProperty(Func<string> read)
        {
            try
            {
                return (read() ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        // Vertical separator for the toolbars.
        private Control MakeToolbarSeparator()
        {
            // Height is one line plus 12 pixels, roughly matching the padded buttons beside it,
            // with 6 pixels of margin on each side.
            Label sep = new Label();
            sep.AutoSize = false;
            sep.Width = 2;
            sep.Height = Font.Height + 12;
            sep.BackColor = Theme.ToolbarSeparator;
            sep.Margin = new Padding(6, 3, 6, 3);
            sep.Tag = "sep";
            return sep;
        }

        /// <summary>
        /// onClick is attached as given, so handlers that need the sender, such as Close Process,
        /// receive the button.
        /// </summary>
        private static Button MakeButton(string text, EventHandler onClick)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true; // Width grows with the current font.
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(6, 2, 6, 2);
            button.Click += onClick;
            return button;
        }

        // A label above a single-line edit box; optional buttons stay pinned to the right edge.
        private FieldRow AddField(Control parent, string label, ref int y, params Tuple<string, Func<TextBox, string>>[] pickers)
        {
            // The caption sits at y, the box one line plus 4 pixels below it, and the next row
            // starts one line after the box. With a 20-pixel line, a 27-pixel box and y = 20:
            // caption at 20, box at 44, next y = 44 + 27 + 20 = 91. PlaceRow repeats these steps.
            int rowHeight = Font.Height;
            int left = rowHeight / 2 + 4;
            Label caption = new Label();
            caption.Text = label;
            caption.Left = left;
            caption.Top = y;
            caption.AutoSize = true;
            parent.Controls.Add(caption);
            y += rowHeight + 4;

            TextBox box = new TextBox();
            box.Left = left;
            box.Top = y;
            box.Width = 100; // laid out on resize

            parent.Controls.Add(box);

            List<Button> buttons = new List<Button>();
            foreach (Tuple<string, Func<TextBox, string>> picker in pickers)
            {
                string pickerLabel = picker.Item1;
                Func<TextBox, string> pick = picker.Item2;
                Button button = new Button();
                button.Text = pickerLabel;
                // The width is the measured label text plus one line height of padding. The Left
                // position is set later by LayoutRows.
                button.Width = TextRenderer.MeasureText(pickerLabel, Font).Width + rowHeight;
                button.Height = box.Height;
                button.Top = y;
                button.Click += delegate
                {
                    // A cancelled dialog returns null and leaves the text untouched. A chosen path
                    // is assigned to Text, which raises TextChanged and so reaches ApplyField.
                    string path = pick(box);
                    if (path != null)
                    {
                        box.Text = path;
                    }
                };
                parent.Controls.Add(button);
                buttons.Add(button);
            }

            FieldRow row = new FieldRow { Label = caption, Box = box, Buttons = buttons.ToArray() };
            _rows.Add(row);
            y += box.PreferredHeight + rowHeight;
            return row;
        }

        /// <summary>
        /// The next item starts Font.Height plus 10 pixels below, the same step ReflowFields takes
        /// after the header.
        /// </summary>
        private Label AddHeader(Control parent, string text, ref int y)
        {
            Label label = new Label();
            label.Text = text;
            label.Left = Font.Height / 2 + 4;
            label.Top = y;
            label.AutoSize = true;
            // This bold Font is created here rather than shared, so it is disposed together with
            // the label.
            label.Font = new Font(Font, FontStyle.Bold);
            label.Disposed += delegate { label.Font.Dispose(); };
            parent.Controls.Add(label);
            y += Font.Height + 10;
            return label;
        }

        // "label   |textbox" on one row.
        private SmallRow AddSmallField(Control parent, string label, ref int y)
        {
            int rowHeight = Font.Height;
            int left = rowHeight / 2 + 4;
            Label caption = new Label();
            caption.Text = label;
            caption.Left = left;
            caption.Top = y;
            caption.AutoSize = true;
            parent.Controls.Add(caption);

            TextBox box = new TextBox();
            box.Left = left + rowHeight * 8;
            box.Top = y;
            box.Width = rowHeight * 4;
            parent.Controls.Add(box);
            y += Math.Max(box.PreferredHeight, rowHeight) + rowHeight / 2;
            return new SmallRow { Label = caption, Box = box };
        }

        // Keeps full-width fields stretched to the panel and pins the picker buttons to the right.
        private void LayoutRows()
        {
            int margin = Font.Height / 2 + 4;
            foreach (FieldRow row in _rows)
            {
                TextBox box = row.Box;
                // A box not yet placed in a parent has no width to fit, so it is skipped.
                if (box.Parent == null)
                {
                    continue;
                }
                int right = box.Parent.ClientSize.Width - margin;
                for (int i = row.Buttons.Length - 1; i >= 0; i--)
                {
                    Button button = row.Buttons[i];
                    button.Left = right - button.Width;
                    button.Top = box.Top;
                    button.Height = box.Height;
                    right = button.Left - 8;
                }
                box.Width = Math.Max(50, right - box.Left - (row.Buttons.Length > 0 ? 4 : 0));
            }
            if (_configRule.Parent != null)
            {
                // Stretches the rule so that it has the same margin on both sides.
                _configRule.Width = _configRule.Parent.ClientSize.Width - _configRule.Left * 2;
            }
        }

        /// <summary>
        /// Shown lets PlaceRow give a hidden row no space; the label, the box and every picker
        /// button are hidden together.
        /// </summary>
        private void SetRowVisible(FieldRow row, bool visible)
        {
            row.Shown = visible;
            row.Label.Visible = visible;
            row.Box.Visible = visible;
            foreach (Button button in row.Buttons)
            {
                button.Visible = visible;
            }
        }

        private void SetSmallRowVisible(SmallRow row, bool visible)
        {
            row.Shown = visible;
            row.Label.Visible = visible;
            row.Box.Visible = visible;
        }

        // Repacks the visible item rows and the Config.xml rows after one is hidden or shown.
        private void ReflowFields()
        {
            int rowHeight = Font.Height;
            int y = rowHeight;
            y = PlaceRow(_nameRow, y);
            y = PlaceRow(_pathRow, y);
            y = PlaceRow(_argsRow, y);
            y = PlaceRow(_startInRow, y);
            y = PlaceRow(_clipTextRow, y);
            y = PlaceRow(_imageRow, y);
            if (_folderChecksShown)
            {
                _iconsOnlyBox.Top = y;
                _displayNameBox.Top = y;
                y += rowHeight + rowHeight / 2;
            }
            y = PlaceSmallRow(_columnsRow, y);
            y = PlaceSmallRow(_sizeFactorRow, y);
            y += rowHeight / 2;
            _configRule.Top = y;
            y += rowHeight / 2 + 2;
            _settingsHeader.Top = y;
            y += rowHeight + 10;
            y = PlaceSmallRow(_textSizeRow, y);
            y = PlaceSmallRow(_lineSizeRow, y);
            y = PlaceSmallRow(_iconSizeRow, y);
            _darkThemeBox.Top = y;
        }

        // Returns the y where the next row starts.
        private int PlaceRow(FieldRow row, int y)
        {
            // A hidden row returns y unchanged, so it takes no space.
            if (!row.Shown)
            {
                return y;
            }
            int rowHeight = Font.Height;
            row.Label.Top = y;
            y += rowHeight + 4;
            row.Box.Top = y;
            foreach (Button button in row.Buttons)
            {
                button.Top = y;
            }
            return y + row.Box.PreferredHeight + rowHeight;
        }

        private int PlaceSmallRow(SmallRow row, int y)
        {
            if (!row.Shown)
            {
                return y;
            }
            int rowHeight = Font.Height;
            row.Label.Top = y;
            row.Box.Top = y;
            return y + Math.Max(row.Box.PreferredHeight, rowHeight) + rowHeight / 2;
        }

        private string PickFile(TextBox box)
        {
            // The filter lists every file type.
            return PickWithFileDialog(box, "Select File", "All files (*.*)|*.*");
        }

        private string PickImage(TextBox box)
        {
            return PickWithFileDialog(box, "Select Image",
                "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.ico)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.ico|All files (*.*)|*.*");
        }

        /// <summary>
        /// Opens in App.AppPath unless the box's current text, after App.ExpandAppPath and
        /// environment-variable expansion, names a file whose folder exists; then it opens in that
        /// folder. Any exception during expansion keeps the default. Returns the chosen full path,
        /// or null on cancel.
        /// </summary>
        private string PickWithFileDialog(TextBox box, string title, string filter)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = title;
                dialog.Filter = filter;
                dialog.CheckFileExists = true;
                dialog.InitialDirectory = App.AppPath;
                try
                {
                    string expanded = Environment.ExpandEnvironmentVariables(App.ExpandAppPath(box.Text));
                    string dir = Path.GetDirectoryName(expanded);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                }
                catch
                {
                    // Keep the current folder.
                }
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Same scheme as PickWithFileDialog, but the expanded box text must itself be an existing
        /// folder to become the starting selection.
        /// </summary>
        private string PickFolder(TextBox box)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = App.AppPath;
                try
                {
                    string expanded = Environment.ExpandEnvironmentVariables(App.ExpandAppPath(box.Text));
                    if (Directory.Exists(expanded))
                    {
                        dialog.SelectedPath = expanded;
                    }
                }
                catch
                {
                    // Keep the current folder.
                }
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Writes the tree to the shortcuts file, then the settings to the config file, reloads the
        /// app config, clears _dirty and refreshes the icons. Any exception shows a message and
        /// leaves _dirty set; if the shortcuts file fails, the config file is not written.
        /// </summary>
        private void Save()
        {
            try
            {
                XElement root = new XElement("Shortcuts");
                Entry rootEntry = RootTreeNode.Tag as Entry;
                if (rootEntry != null)
                {
                    string menuName = rootEntry.Name.Trim();
                    // A blank name, or the default "Root", is left out, so only a custom menu name
                    // is stored.
                    if (menuName.Length > 0 && menuName != "Root")
                    {
                        root.Add(new XAttribute("Name", menuName));
                    }
                    if (!string.IsNullOrWhiteSpace(rootEntry.Image))
                    {
                        root.Add(new XAttribute("Image", rootEntry.Image));
                    }
                    AddFolderAttributes(root, rootEntry);
                }
                foreach (TreeNode node in RootTreeNode.Nodes)
                {
                    root.Add(ToXml(node));
                }
                new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(App.ShortcutsPath);
                SaveConfig();
                App.ReloadConfig();
                _dirty = false;
                AppIcon.Apply(this);
                // Queued to a pool thread so that Save returns without waiting for the taskbar
                // sync.
                ThreadPool.QueueUserWorkItem(delegate { AppIcon.SyncTaskbar(); });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save:\n" + ex.Message, "RetroStart",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes only values that differ from the defaults: each flag only when true, Columns when
        /// not blank, and SizeFactor unless it is blank or "1". A SizeFactor of " 1 " trims to "1"
        /// and is omitted, while "1.0" is written.
        /// </summary>
        private static void AddFolderAttributes(XElement element, Entry entry)
        {
            if (entry.IconsOnly)
            {
                element.Add(new XAttribute("IconsOnly", "true"));
            }
            if (entry.DisplayName)
            {
                element.Add(new XAttribute("DisplayName", "true"));
            }
            string columns = entry.Columns.Trim();
            if (columns.Length > 0)
            {
                element.Add(new XAttribute("Columns", columns));
            }
            string sizeFactor = entry.SizeFactor.Trim();
            if (sizeFactor.Length > 0 && sizeFactor != "1")
            {
                element.Add(new XAttribute("SizeFactor", sizeFactor));
            }
        }

        /// <summary>
        /// Writes the trimmed text of the settings boxes as typed, without parsing it, and writes
        /// the check box as "true" or "false".
        /// </summary>
        private void SaveConfig()
        {
            XElement root = new XElement("Config",
                new XElement("TextSize", _textSizeBox.Text.Trim()),
                new XElement("LineSize", _lineSizeBox.Text.Trim()),
                new XElement("IconSize", _iconSizeBox.Text.Trim()),
                new XElement("DarkTheme", _darkThemeBox.Checked ? "true" : "false"));
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(App.ConfigPath);
        }

        /// <summary>
        /// Folders recurse into their children, separators are empty elements, and clipboard items
        /// always carry Name and Text. The default branch covers shortcuts: Name and Path are
        /// always written, and Args, StartIn and Image only when not blank.
        /// </summary>
        private static XElement ToXml(TreeNode node)
        {
            Entry entry = (Entry)node.Tag;
            switch (entry.Kind)
            {
                case EntryKind.Folder:
                    XElement folder = new XElement("Folder", new XAttribute("Name", entry.Name));
                    if (!string.IsNullOrWhiteSpace(entry.Image))
                    {
                        folder.Add(new XAttribute("Image", entry.Image));
                    }
                    AddFolderAttributes(folder, entry);
                    foreach (TreeNode child in node.Nodes)
                    {
                        folder.Add(ToXml(child));
                    }
                    return folder;
                case EntryKind.Separator:
                    return new XElement("Separator");
                case EntryKind.Clipboard:
                    XElement clip = new XElement("Clipboard",
                        new XAttribute("Name", entry.Name),
                        new XAttribute("Text", entry.Text));
                    if (!string.IsNullOrWhiteSpace(entry.Image))
                    {
                        clip.Add(new XAttribute("Image", entry.Image));
                    }
                    return clip;
                default:
                    XElement item = new XElement("Shortcut",
                        new XAttribute("Name", entry.Name),
                        new XAttribute("Path", entry.Path));
                    if (!string.IsNullOrWhiteSpace(entry.Args))
                    {
                        item.Add(new XAttribute("Args", entry.Args));
                    }
                    if (!string.IsNullOrWhiteSpace(entry.StartIn))
                    {
                        item.Add(new XAttribute("StartIn", entry.StartIn));
                    }
                    if (!string.IsNullOrWhiteSpace(entry.Image))
                    {
                        item.Add(new XAttribute("Image", entry.Image));
                    }
                    return item;
            }
        }

        /// <summary>
        /// Null when nothing is selected or the node's Tag is not an Entry.
        /// </summary>
        private Entry SelectedEntry
        {
            get
            {
                TreeNode node = _tree.SelectedNode;
                return node == null ? null : node.Tag as Entry;
            }
        }

        /// <summary>
        /// Relies on LoadTree having added the root as the first and only top-level node.
        /// </summary>
        private TreeNode RootTreeNode
        {
            get
            {
                return _tree.Nodes[0];
            }
        }

        /// <summary>
        /// Rebuilds the tree from the shortcuts file. The root is created before reading, so a
        /// missing or unreadable file still leaves a usable root. On a read error, a message is
        /// shown and whatever was added before the failure stays in the tree.
        /// </summary>
        private void LoadTree()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            Entry rootEntry = new Entry { Kind = EntryKind.Folder, IsRoot = true, Name = "Root" };
            TreeNode root = new TreeNode(Title(rootEntry)) { Tag = rootEntry };
            _tree.Nodes.Add(root);
            try
            {
                if (File.Exists(App.ShortcutsPath))
                {
                    XElement element = XDocument.Load(App.ShortcutsPath).Root;
                    if (element != null)
                    {
                        string menuName = ((string)element.Attribute("Name") ?? "").Trim();
                        // A blank Name attribute keeps the default "Root".
                        if (menuName.Length > 0)
                        {
                            rootEntry.Name = menuName;
                        }
                        rootEntry.Image = (string)element.Attribute("Image") ?? "";
                        ReadFolderAttributes(rootEntry, element);
                        root.Text = Title(rootEntry);
                        AddXmlChildren(element, root.Nodes);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to read Shortcuts.xml:\n" + ex.Message, "RetroStart",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // EndUpdate comes after ExpandAll so the tree repaints once, and selecting the root
            // afterwards triggers AfterSelect.
            _tree.ExpandAll();
            _tree.EndUpdate();
            _tree.SelectedNode = root;
        }

        /// <summary>
        /// bool.TryParse accepts "true" and "false" in any letter case; a missing or unparsable
        /// value gives false. For example, "True" gives true and "yes" gives false. Missing Columns
        /// and SizeFactor become "".
        /// </summary>
        private static void ReadFolderAttributes(Entry entry, XElement e)
        {
            bool iconsOnly;
            entry.IconsOnly = bool.TryParse((string)e.Attribute("IconsOnly"), out iconsOnly) && iconsOnly;
            bool displayName;
            entry.DisplayName = bool.TryParse((string)e.Attribute("DisplayName"), out displayName) && displayName;
            entry.Columns = (string)e.Attribute("Columns") ?? "";
            entry.SizeFactor = (string)e.Attribute("SizeFactor") ?? "";
        }

        /// <summary>
        /// Element names are matched case-sensitively, except Separator, which ignores case.
        /// Elements with any other name are skipped and never enter the tree. A missing Name
        /// becomes "(unnamed)".
        /// </summary>
        private static void AddXmlChildren(XElement parent, TreeNodeCollection target)
        {
            foreach (XElement element in parent.Elements())
            {
                if (element.Name.LocalName == "Folder")
                {
                    Entry entry = new Entry
                    {
                        Kind = EntryKind.Folder,
                        Name = (string)element.Attribute("Name") ?? "(unnamed)",
                        Image = (string)element.Attribute("Image") ?? ""
                    };
                    ReadFolderAttributes(entry, element);
                    TreeNode node = new TreeNode(Title(entry)) { Tag = entry };
                    target.Add(node);
                    // Recursion builds nested folders to any depth, and the node is attached
                    // before its children are added.
                    AddXmlChildren(element, node.Nodes);
                    continue;
                }
                if (element.Name.LocalName.Equals("Separator", StringComparison.OrdinalIgnoreCase))
                {
                    Entry entry = new Entry { Kind = EntryKind.Separator };
                    target.Add(new TreeNode(Title(entry)) { Tag = entry });
                    continue;
                }
                if (element.Name.LocalName == "Clipboard")
                {
                    Entry entry = new Entry
                    {
                        Kind = EntryKind.Clipboard,
                        Name = (string)element.Attribute("Name") ?? "(unnamed)",
                        Text = (string)element.Attribute("Text") ?? "",
                        Image = (string)element.Attribute("Image") ?? ""
                    };
                    target.Add(new TreeNode(Title(entry)) { Tag = entry });
                    continue;
                }
                if (element.Name.LocalName == "Shortcut")
                {
                    Entry entry = new Entry
                    {
                        Kind = EntryKind.Shortcut,
                        Name = (string)element.Attribute("Name") ?? "(unnamed)",
                        Path = (string)element.Attribute("Path") ?? "",
                        Args = (string)element.Attribute("Args") ?? "",
                        StartIn = (string)element.Attribute("StartIn") ?? "",
                        Image = (string)element.Attribute("Image") ?? ""
                    };
                    target.Add(new TreeNode(Title(entry)) { Tag = entry });
                }
            }
        }

        /// <summary>
        /// The root shows its name, or "Root" when blank. Folders and clipboard items get a
        /// two-space suffix, for example "Games  [folder]", separators show a fixed line, and
        /// shortcuts show only their name.
        /// </summary>
        private static string Title(Entry entry)
        {
            if (entry.IsRoot)
            {
                return entry.Name.Trim().Length > 0 ? entry.Name : "Root";
            }
            switch (entry.Kind)
            {
                case EntryKind.Folder:
                    return entry.Name + "  [folder]";
                case EntryKind.Separator:
                    return "────────";
                case EntryKind.Clipboard:
                    return entry.Name + "  [clipboard]";
                default:
                    return entry.Name;
            }
        }

        /// <summary>
        /// Fills every box from the selected entry, or blanks them all when none is selected, then
        /// shows only the rows that apply to that kind and relays out. Everything except separators
        /// gets Name and Image. The root is a folder, so it also gets the folder settings.
        /// </summary>
        private void LoadFields()
        {
            _suppressFieldEvents = true;
            Entry entry = SelectedEntry;
            _nameBox.Text = entry != null ? entry.Name : "";
            _pathBox.Text = entry != null ? entry.Path : "";
            _argsBox.Text = entry != null ? entry.Args : "";
            _startInBox.Text = entry != null ? entry.StartIn : "";
            _clipTextBox.Text = entry != null ? entry.Text : "";
            _imageBox.Text = entry != null ? entry.Image : "";
            _iconsOnlyBox.Checked = entry != null ? entry.IconsOnly : false;
            _displayNameBox.Checked = entry != null ? entry.DisplayName : false;
            _columnsBox.Text = entry != null ? entry.Columns : "";
            _sizeFactorBox.Text = entry != null ? entry.SizeFactor : "";
            // Shortcuts are a separate kind, so they show Path/Args/StartIn instead of the Icons Only,
            // Display Name, Columns and Size Factor that only apply to folders.
            bool isShortcut = entry != null && entry.Kind == EntryKind.Shortcut;
            bool isFolder = entry != null && entry.Kind == EntryKind.Folder;
            bool isClipboard = entry != null && entry.Kind == EntryKind.Clipboard;
            bool wantsName = entry != null && entry.Kind != EntryKind.Separator;
            SetRowVisible(_nameRow, wantsName);
            SetRowVisible(_pathRow, isShortcut);
            SetRowVisible(_argsRow, isShortcut);
            SetRowVisible(_startInRow, isShortcut);
            SetRowVisible(_clipTextRow, isClipboard);
            SetRowVisible(_imageRow, wantsName);
            _folderChecksShown = isFolder;
            _iconsOnlyBox.Visible = isFolder;
            _displayNameBox.Visible = isFolder;
            SetSmallRowVisible(_columnsRow, isFolder);
            SetSmallRowVisible(_sizeFactorRow, isFolder);
            // Vertical positions must be settled before LayoutRows sizes the rows horizontally.
            ReflowFields();
            LayoutRows();
            _suppressFieldEvents = false;
        }

        /// <summary>
        /// Does nothing while LoadFields is filling the boxes, or when the selected node has no
        /// Entry. Otherwise it changes the entry in place through setter, refreshes the node text
        /// when asked, and marks the form dirty.
        /// </summary>
        private void ApplyField(Action<Entry> setter, bool updateTitle = false)
        {
            if (_suppressFieldEvents)
            {
                return;
            }
            TreeNode node = _tree.SelectedNode;
            Entry entry = node == null ? null : node.Tag as Entry;
            if (entry == null)
            {
                return;
            }
            setter(entry);
            if (updateTitle)
            {
                node.Text = Title(entry);
            }
            _dirty = true;
        }

        /// <summary>
        /// A selected folder, the root included, receives the new node as its last child. Any other
        /// selected node gets it as the next sibling. With no selection, it goes to the end of the
        /// root.
        /// </summary>
        private void AddEntry(Entry entry)
        {
            TreeNode node = new TreeNode(Title(entry)) { Tag = entry };
            TreeNode selected = _tree.SelectedNode;
            Entry selectedEntry = selected == null ? null : selected.Tag as Entry;
            if (selectedEntry != null && selectedEntry.Kind == EntryKind.Folder)
            {
                selected.Nodes.Add(node);
                selected.Expand();
            }
            else if (selected != null)
            {
                TreeNodeCollection siblings = selected.Parent != null ? selected.Parent.Nodes : _tree.Nodes;
                siblings.Insert(selected.Index + 1, node);
            }
            else
            {
                RootTreeNode.Nodes.Add(node);
                RootTreeNode.Expand();
            }
            // Selecting the node reloads the fields through AfterSelect, so the name box already
            // holds the new name when it is focused and fully selected for typing over.
            _tree.SelectedNode = node;
            _dirty = true;
            // Separators have no name row, so there is nothing to focus.
            if (entry.Kind != EntryKind.Separator)
            {
                _nameBox.Focus();
                _nameBox.SelectAll();
            }
        }

        /// <summary>
        /// Inserts a deep copy directly after the selected node and selects it. The root cannot be
        /// duplicated.
        /// </summary>
        private void DuplicateSelected()
        {
            TreeNode node = _tree.SelectedNode;
            if (node == null)
            {
                return;
            }
            Entry selectedEntry = node.Tag as Entry;
            if (selectedEntry != null && selectedEntry.IsRoot)
            {
                return;
            }
            // The copy sits directly below the selected item.
            TreeNode copy = CloneNode(node);
            TreeNodeCollection siblings = node.Parent != null ? node.Parent.Nodes : _tree.Nodes;
            siblings.Insert(node.Index + 1, copy);
            copy.ExpandAll();
            _tree.SelectedNode = copy;
            _dirty = true;
        }

        /// <summary>
        /// Builds new Entry objects for the node and its whole subtree, so editing the copy never
        /// changes the source. Every field except IsRoot is copied, so a copy is never treated as a
        /// root.
        /// </summary>
        private static TreeNode CloneNode(TreeNode source)
        {
            Entry sourceEntry = (Entry)source.Tag;
            Entry entry = new Entry
            {
                Kind = sourceEntry.Kind,
                Name = sourceEntry.Name,
                Path = sourceEntry.Path,
                Args = sourceEntry.Args,
                StartIn = sourceEntry.StartIn,
                Text = sourceEntry.Text,
                Image = sourceEntry.Image,
                IconsOnly = sourceEntry.IconsOnly,
                DisplayName = sourceEntry.DisplayName,
                Columns = sourceEntry.Columns,
                SizeFactor = sourceEntry.SizeFactor
            };
            TreeNode clone = new TreeNode(Title(entry)) { Tag = entry };
            foreach (TreeNode child in source.Nodes)
            {
                clone.Nodes.Add(CloneNode(child));
            }
            return clone;
        }

        /// <summary>
        /// The root cannot be removed. Confirmation is asked only when the node has children; an
        /// empty folder or a leaf is removed straight away.
        /// </summary>
        private void RemoveSelected()
        {
            TreeNode node = _tree.SelectedNode;
            if (node == null)
            {
                return;
            }
            Entry entry = node.Tag as Entry;
            if (entry != null && entry.IsRoot)
            {
                return;
            }
            if (node.Nodes.Count > 0 && MessageBox.Show(this,
                "Remove folder \"" + (entry != null ? entry.Name : null) + "\" and everything inside it?",
                "RetroStart", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            node.Remove();
            _dirty = true;
            // Reloads the boxes from whatever node is selected after the removal.
            LoadFields();
        }

        /// <summary>
        /// Starts a move drag for any node except the root. The TreeNode itself is the drag data,
        /// which DragOver and DragDrop read back with GetData(typeof(TreeNode)).
        /// </summary>
        private void TreeItemDrag(object sender, ItemDragEventArgs e)
        {
            TreeNode node = e.Item as TreeNode;
            if (node != null)
            {
                Entry entry = node.Tag as Entry;
                if (entry != null && !entry.IsRoot)
                {
                    if (Theme.Dark)
                    {
                        // In the dark theme, the insert line is drawn in the theme's text colour.
                        SendMessage(_tree.Handle, TVM_SETINSERTMARKCOLOR, IntPtr.Zero, (IntPtr)ColorTranslator.ToWin32(Theme.Fore));
                    }
                    _tree.DoDragDrop(node, DragDropEffects.Move);
                }
            }
        }

        // Where the dragged node would land for the point under the cursor: onto a folder
        // (into it) or between two items (next to the one under the cursor).
        private Tuple<TreeNode, DropPosition> DropTargetAt(Point screenPoint)
        {
            Point point = _tree.PointToClient(screenPoint);
            TreeNode node = _tree.GetNodeAt(point);
            Entry entry = node == null ? null : node.Tag as Entry;
            if (entry == null)
            {
                return Tuple.Create((TreeNode)null, DropPosition.None);
            }
            if (entry.IsRoot)
            {
                return Tuple.Create(node, DropPosition.Into);
            }
            Rectangle bounds = node.Bounds;
            if (entry.Kind == EntryKind.Folder)
            {
                int band = Math.Max(2, bounds.Height / 4);
                if (point.Y < bounds.Top + band)
                {
                    return Tuple.Create(node, DropPosition.Before);
                }
                if (point.Y >= bounds.Bottom - band)
                {
                    return Tuple.Create(node, DropPosition.After);
                }
                return Tuple.Create(node, DropPosition.Into);
            }
            return Tuple.Create(node, point.Y < bounds.Top + bounds.Height / 2 ? DropPosition.Before : DropPosition.After);
        }

        // Not dropped on itself or on its own subtree, and not a pointless move into its own folder.
        private static bool IsValidDrop(TreeNode dragged, TreeNode target, DropPosition position)
        {
            if (ReferenceEquals(dragged, target))
            {
                return false;
            }
            // Walks up from the target. Meeting the dragged node means the target lies inside it;
            // for example, dropping folder A onto its own child B is refused.
            for (TreeNode p = target; p != null; p = p.Parent)
            {
                if (ReferenceEquals(p, dragged))
                {
                    return false;
                }
            }
            if (position == DropPosition.Into && ReferenceEquals(dragged.Parent, target))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs repeatedly while the cursor moves over the tree. The effect starts as None, so an
        /// invalid spot shows the no-drop cursor and clears any old feedback.
        /// </summary>
        private void TreeDragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            TreeNode dragged = e.Data == null ? null : e.Data.GetData(typeof(TreeNode)) as TreeNode;
            if (dragged == null)
            {
                ClearDropFeedback();
                return;
            }
            // The tree does not scroll while dragging on its own, so do it here near the edges.
            Point inTree = _tree.PointToClient(new Point(e.X, e.Y));
            // Within one item height of the top or bottom edge, a scroll-line-up (0) or
            // scroll-line-down (1) message is sent, so holding the cursor there keeps scrolling.
            if (inTree.Y < _tree.ItemHeight)
            {
                SendMessage(_tree.Handle, WM_VSCROLL, IntPtr.Zero, IntPtr.Zero);
            }
            else if (inTree.Y > _tree.ClientSize.Height - _tree.ItemHeight)
            {
                SendMessage(_tree.Handle, WM_VSCROLL, (IntPtr)1, IntPtr.Zero);
            }

            Tuple<TreeNode, DropPosition> target = DropTargetAt(new Point(e.X, e.Y));
            TreeNode targetNode = target.Item1;
            DropPosition position = target.Item2;
            if (targetNode == null || !IsValidDrop(dragged, targetNode, position))
            {
                ClearDropFeedback();
                return;
            }
            e.Effect = DragDropEffects.Move;
            if (position == DropPosition.Into)
            {
                // Onto a folder: show it as selected.
                SetInsertMark(null, false);
                SetDropHighlight(targetNode);
            }
            else
            {
                // Between two items: a line in the gap.
                ClearDropHighlight();
                SetInsertMark(targetNode, position == DropPosition.After);
            }
        }

        /// <summary>
        /// The target is recomputed from the drop point instead of reusing the last DragOver
        /// result, and is checked again before anything moves.
        /// </summary>
        private void TreeDragDrop(object sender, DragEventArgs e)
        {
            ClearDropFeedback();
            TreeNode dragged = e.Data == null ? null : e.Data.GetData(typeof(TreeNode)) as TreeNode;
            if (dragged == null)
            {
                return;
            }
            Tuple<TreeNode, DropPosition> target = DropTargetAt(new Point(e.X, e.Y));
            TreeNode targetNode = target.Item1;
            DropPosition position = target.Item2;
            if (targetNode == null || !IsValidDrop(dragged, targetNode, position))
            {
                return;
            }
            if (position == DropPosition.Into)
            {
                dragged.Remove();
                // Into a folder means appended as its last child.
                targetNode.Nodes.Add(dragged);
                targetNode.Expand();
            }
            else
            {
                // The parent is captured before Remove. The index is read after dragged has been
                // removed, so a node that was above the target in the same list is already
                // accounted for. Siblings [A, B, C], dragging A after C: after removal [B, C], C
                // has index 1, insert at 2, giving [B, C, A].
                TreeNode siblingParent = targetNode.Parent;
                dragged.Remove();
                int index = targetNode.Index + (position == DropPosition.After ? 1 : 0);
                TreeNodeCollection siblings = siblingParent != null ? siblingParent.Nodes : _tree.Nodes;
                siblings.Insert(index, dragged);
            }
            _tree.SelectedNode = dragged;
            _dirty = true;
        }

        /// <summary>
        /// Used to send tree-view and scroll messages that TreeView has no managed member for.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private const int TVM_SETINSERTMARK = 0x111A;
        private const int TVM_SETINSERTMARKCOLOR = 0x1125;
        private const int WM_VSCROLL = 0x0115;

        /// <summary>
        /// wParam 1 draws the line after the node and 0 before it. A null node passes a zero
        /// handle, which removes the line.
        /// </summary>
        private void SetInsertMark(TreeNode node, bool after)
        {
            SendMessage(_tree.Handle, TVM_SETINSERTMARK, after ? (IntPtr)1 : IntPtr.Zero, node != null ? node.Handle : IntPtr.Zero);
        }

        private void ClearDropFeedback()
        {
            ClearDropHighlight();
            SetInsertMark(null, false);
        }

        /// <summary>
        /// Only one node is highlighted at a time, tracked in _dropHighlight. Asking again for the
        /// same node returns early instead of recolouring on every DragOver.
        /// </summary>
        private void SetDropHighlight(TreeNode node)
        {
            if (ReferenceEquals(_dropHighlight, node))
            {
                return;
            }
            ClearDropHighlight();
            _dropHighlight = node;
            node.BackColor = SystemColors.Highlight;
            node.ForeColor = SystemColors.HighlightText;
        }

        private void ClearDropHighlight()
        {
            if (_dropHighlight == null)
            {
                return;
            }
            // Color.Empty hands the node back to the tree's own colours.
            _dropHighlight.BackColor = Color.Empty;
            _dropHighlight.ForeColor = Color.Empty;
            _dropHighlight = null;
        }

        private TreeNode _dropHighlight;

        /// <summary>
        /// Swaps the selected node with its neighbour in the same parent only; it never crosses
        /// into or out of a folder. At either end of the list it does nothing. For example, index 2
        /// with direction −1 gives target 1.
        /// </summary>
        private void MoveSelected(int direction)
        {
            TreeNode node = _tree.SelectedNode;
            if (node == null)
            {
                return;
            }
            Entry entry = node.Tag as Entry;
            if (entry != null && entry.IsRoot)
            {
                return;
            }

            TreeNodeCollection siblings = node.Parent != null ? node.Parent.Nodes : _tree.Nodes;
            int index = node.Index;
            int target = index + direction;
            if (target < 0 || target >= siblings.Count)
            {
                return;
            }
            // The parent is captured before RemoveAt, because a removed node no longer reports its
            // parent.
            TreeNode parent = node.Parent;
            siblings.RemoveAt(index);
            if (parent != null)
            {
                parent.Nodes.Insert(target, node);
            }
            else
            {
                _tree.Nodes.Insert(target, node);
            }
            // Reselecting keeps the moved node selected and reloads its fields through
            // AfterSelect.
            _tree.SelectedNode = node;
            _dirty = true;
        }

        /// <summary>
        /// None is returned only when no entry lies under the cursor.
        /// </summary>
        private enum DropPosition
        {
            None,
            Into,
            Before,
            After,
        }

        /// <summary>
        /// Shortcut is the zero value, so an Entry created without a Kind is a shortcut, and
        /// ToXml's default branch writes it as one.
        /// </summary>
        private enum EntryKind
        {
            Shortcut,
            Folder,
            Separator,
            Clipboard,
        }

        /// <summary>
        /// String fields start as "" so that Trim, Length and comparisons need no null checks. Only
        /// LoadTree sets IsRoot.
        /// </summary>
        private sealed class Entry
        {
            public EntryKind Kind;
            public bool IsRoot;
            public bool IconsOnly;
            public bool DisplayName;
            public string Name = "";
            public string Path = "";
            public string Args = "";
            public string StartIn = "";
            public string Text = "";
            public string Image = "";
            public string Columns = "";
            public string SizeFactor = "";
        }

        private sealed class FieldRow
        {
            public Label Label;
            public TextBox Box;
            /// <summary>
            /// An empty array by default, so LayoutRows, PlaceRow and SetRowVisible can loop
            /// without checking for null. Shown is read by PlaceRow.
            /// </summary>
            public Button[] Buttons = new Button[0];
            public bool Shown = true;
        }

        /// <summary>
        /// Like FieldRow but without buttons. Shown is read by PlaceSmallRow.
        /// </summary>
        private sealed class SmallRow
        {
            public Label Label;
            public TextBox Box;
            public bool Shown = true;
        }
    }
}
