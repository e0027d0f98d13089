/*
 * Tests for ConfigForm, the shortcut editor: loading the tree; adding, copying, moving, dropping,
 * removing and sorting nodes; saving files that the menu and settings read back; importing a Start
 * Menu folder; and dark colours. OpenEditor writes Shortcuts.xml before it creates the form, so
 * the form loads that content. The helpers reach private fields and the drop handler by name
 * through Ui.Get and Ui.Call, and message boxes are answered ahead of time with Ui.Answer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace RetroStart.Tests;

public class EditorTests
{
    /// <summary>
    /// Pumps for up to one second until the form is visible before the test touches its controls.
    /// </summary>
    private static ConfigForm OpenEditor(string shortcuts, string rootAttributes = "")
    {
        Ui.Shortcuts(shortcuts, rootAttributes);
        var editor = new ConfigForm();
        editor.Show();
        Ui.Pump(() => editor.Visible, 1000);
        return editor;
    }

    private static TreeView Tree(ConfigForm editor) => (TreeView)Ui.Get(editor, "_tree")!;

    private static TreeNode Root(ConfigForm editor) => Tree(editor).Nodes[0];

    private static string Titles(TreeNode parent) => string.Join(",", parent.Nodes.Cast<TreeNode>().Select(n => n.Text));

    private static TextBox Box(ConfigForm editor, string field) => (TextBox)Ui.Get(editor, field)!;

    /// <summary>
    /// Calls the private drop handler directly. The DataObject carries the dragged TreeNode, and
    /// the screen point lies two pixels into the target row at its vertical middle, so a hit test
    /// there lands on the target.
    /// </summary>
    private static void Drop(ConfigForm editor, TreeNode dragged, TreeNode target)
    {
        var tree = Tree(editor);
        var at = tree.PointToScreen(new Point(target.Bounds.X + 2, target.Bounds.Y + target.Bounds.Height / 2));
        var data = new DataObject(dragged);
        Ui.Call(editor, "TreeDragDrop", tree, new DragEventArgs(data, 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
    }

    [Fact]
    public void Editor_loads_the_tree_and_edits_it()
    {
        Ui.Run(() =>
        {
            // The expected titles show the node labels: folders and clipboard entries get a
            // bracketed kind after two spaces, and a separator shows as a line of box-drawing
            // characters.
            var editor = OpenEditor("<Shortcut Name='b' Path='b'/><Separator/><Folder Name='F'><Shortcut Name='In' Path='i'/></Folder><Clipboard Name='A' Text='t'/>");
            var tree = Tree(editor);
            var root = Root(editor);
            Assert.Equal("Root", root.Text);
            Assert.Equal("b,────────,F  [folder],A  [clipboard]", Titles(root));

            var folder = root.Nodes[2];
            tree.SelectedNode = folder;
            // With a folder selected, Add Folder appends a new folder inside it, after the child
            // it already has.
            Ui.Click(editor, "Add Folder");
            Assert.Equal("In,New Folder  [folder]", Titles(folder));

            tree.SelectedNode = folder;
            // The copy goes right after the original, at index 3. Renaming the copy's child leaves
            // the original's child as "In", so the copy is deep.
            Ui.Click(editor, "Duplicate");
            var copy = root.Nodes[3];
            tree.SelectedNode = copy.Nodes[0];
            Box(editor, "_nameBox").Text = "Changed";
            Assert.Equal("Changed", copy.Nodes[0].Text);
            tree.SelectedNode = folder.Nodes[0];
            Assert.Equal("In", Box(editor, "_nameBox").Text);

            // Up on the first item leaves it in place, Down swaps it with the separator, and Down
            // on the last item keeps it last.
            tree.SelectedNode = root.Nodes[0];
            Ui.Click(editor, "Up");
            Assert.Equal("b", root.Nodes[0].Text);
            Ui.Click(editor, "Down");
            Assert.Equal("────────,b", Titles(root).Substring(0, 10));
            tree.SelectedNode = root.Nodes[root.Nodes.Count - 1];
            Ui.Click(editor, "Down");
            Assert.Equal("A  [clipboard]", root.Nodes[root.Nodes.Count - 1].Text);

            tree.SelectedNode = copy;
            // Remove asks first: No keeps the node and Yes removes it.
            Ui.Answer(DialogResult.No);
            Ui.Click(editor, "Remove");
            Assert.Contains(copy, root.Nodes.Cast<TreeNode>());
            Ui.Answer(DialogResult.Yes);
            Ui.Click(editor, "Remove");
            Assert.DoesNotContain(copy, root.Nodes.Cast<TreeNode>());

            // A drop into its own subtree is refused; onto a folder moves the item inside it.
            Drop(editor, folder, folder.Nodes[1]);
            // Neither the refused drop nor dropping In onto its own folder changes the order.
            // Dropping the root's b, now at index 1, onto the folder appends it at the folder's
            // end.
            Drop(editor, folder.Nodes[0], folder);
            Assert.Same(root, folder.Parent);
            Assert.Equal("In,New Folder  [folder]", Titles(folder));
            Drop(editor, root.Nodes[1], folder);
            Assert.Equal("In,New Folder  [folder],b", Titles(folder));

            // After confirmation, folders come first at each level. Within the folder, b sorts
            // before In, so names are compared ignoring case; at the root the separator stays
            // ahead of A.
            Ui.Answer(DialogResult.Yes);
            Ui.Click(editor, "Sort");
            Assert.Equal("F  [folder],────────,A  [clipboard]", Titles(root));
            Assert.Equal("New Folder  [folder],b,In", Titles(folder));

            // Closing with unsaved changes asks. Cancel keeps the form open, and No closes it
            // without writing, so Shortcuts.xml is unchanged.
            var before = File.ReadAllText(App.ShortcutsPath);
            Ui.Answer(DialogResult.Cancel);
            editor.Close();
            Assert.False(editor.IsDisposed);
            Ui.Answer(DialogResult.No);
            editor.Close();
            Assert.True(editor.IsDisposed);
            Assert.Equal(before, File.ReadAllText(App.ShortcutsPath));
        });
    }

    [Fact]
    public void Save_writes_files_that_the_menu_and_settings_read_back()
    {
        Ui.Run(() =>
        {
            // Starts from an empty config, so the saved settings differ from the defaults only by
            // what the test types.
            Ui.Config("");
            var editor = OpenEditor("<Folder Name='F' SizeFactor='2'><Shortcut Name='S' Path='p' Args='a' StartIn='d' Image='i.png'/></Folder><Separator/><Clipboard Name='C' Text='t'/>");
            var tree = Tree(editor);
            // Selecting the folder fills its boxes, and the test types SizeFactor 1, Columns 3,
            // text size 12.5 and icon size 32, and checks dark theme.
            tree.SelectedNode = Root(editor).Nodes[0];
            Box(editor, "_sizeFactorBox").Text = "1";
            Box(editor, "_columnsBox").Text = "3";
            Box(editor, "_textSizeBox").Text = "12.5";
            Box(editor, "_iconSizeBox").Text = "32";
            ((CheckBox)Ui.Get(editor, "_darkThemeBox")!).Checked = true;
            Ui.Click(editor, "Save");

            // Values equal to the defaults are left out: the root has no Name attribute and
            // SizeFactor 1 is not written.
            var xml = XDocument.Load(App.ShortcutsPath).Root!;
            Assert.Null(xml.Attribute("Name"));
            Assert.Null(xml.Element("Folder")!.Attribute("SizeFactor"));
            // Clearing the cache makes GetRoot parse the saved file again, so the checks below see
            // what the menu would read.
            ShortcutCache.Clear();
            var root = ShortcutCache.GetRoot();
            var folder = (FolderNode)root.Children[0];
            Assert.Equal(3, folder.Columns);
            var shortcut = (ShortcutNode)folder.Children[0];
            Assert.Equal(("S", "p", "a", "d", "i.png"), (shortcut.Name, shortcut.Path, shortcut.Arguments, shortcut.StartIn, shortcut.ImagePath));
            Assert.IsType<SeparatorNode>(root.Children[1]);
            Assert.Equal(new ClipboardNode("C", "t"), root.Children[2]);
            // Save also writes the config and updates App.Config; the line size stays at its
            // default of 40.
            Assert.Equal(new AppConfig(12.5f, 40, 32, true), App.Config);
            Assert.Equal(App.Config, AppConfig.Load());
            editor.Close();
            Assert.True(editor.IsDisposed);
            // Resets the settings for later tests.
            Ui.Config("");
            Thread.Sleep(300);
        });
    }

    [Fact]
    public void Import_merges_start_menu_folders_and_reads_shortcuts()
    {
        Ui.Run(() =>
        {
            // TOOLS differs only in case from the existing Tools folder, Empty has no entries, and
            // notes.txt is neither a .lnk nor a .url file.
            var menu = Ui.Temp("startmenu");
            Directory.CreateDirectory(Path.Combine(menu, "TOOLS"));
            Directory.CreateDirectory(Path.Combine(menu, "Empty"));
            Directory.CreateDirectory(Path.Combine(menu, "Games"));
            File.WriteAllText(Path.Combine(menu, "TOOLS", "Kept.lnk"), "TargetPath=/elsewhere");
            File.WriteAllText(Path.Combine(menu, "TOOLS", "New.lnk"), "TargetPath=/bin/new\nArguments=-a\nWorkingDirectory=/w");
            File.WriteAllText(Path.Combine(menu, "TOOLS", "notes.txt"), "");
            File.WriteAllText(Path.Combine(menu, "Games", "Site.url"), "");
            var editor = OpenEditor("<Folder Name='Tools'><Shortcut Name='kept' Path='/mine'/></Folder>");
            var root = Root(editor);
            // ImportDirectory takes an instance of the type App.ShellType returns, which it uses
            // to read the .lnk files.
            var shell = Activator.CreateInstance(App.ShellType()!);

            // The first import reports a change. TOOLS merges into Tools, and the existing kept
            // entry stays with no second Kept added; New is added. Empty adds nothing, and Games
            // is added holding Site from the .url file.
            Assert.True((bool)Ui.Call(typeof(ConfigForm), "ImportDirectory", menu, root.Nodes, shell)!);
            Assert.Equal("Tools  [folder],Games  [folder]", Titles(root));
            Assert.Equal("kept,New", Titles(root.Nodes[0]));
            Assert.Equal("Site", Titles(root.Nodes[1]));
            Tree(editor).SelectedNode = root.Nodes[0].Nodes[1];
            // New takes its path, arguments and start folder from the TargetPath, Arguments and
            // WorkingDirectory lines.
            Assert.Equal("/bin/new|-a|/w", Box(editor, "_pathBox").Text + "|" + Box(editor, "_argsBox").Text + "|" + Box(editor, "_startInBox").Text);
            Tree(editor).SelectedNode = root.Nodes[1].Nodes[0];
            // A .url entry uses the file itself as its path.
            Assert.Equal(Path.Combine(menu, "Games", "Site.url"), Box(editor, "_pathBox").Text);
            // Importing the same folder again adds nothing and returns false.
            Assert.False((bool)Ui.Call(typeof(ConfigForm), "ImportDirectory", menu, root.Nodes, shell)!);
        });
    }

    [Fact]
    public void Dark_theme_colours_the_editor()
    {
        Ui.Run(() =>
        {
            Ui.Config("<DarkTheme>true</DarkTheme>");
            try
            {
                var editor = OpenEditor("");
                // With dark theme on, the tree background is Theme.InputBack rather than the
                // system window colour.
                Assert.Equal(Theme.InputBack.ToArgb(), Tree(editor).BackColor.ToArgb());
                Assert.NotEqual(SystemColors.Window.ToArgb(), Tree(editor).BackColor.ToArgb());
            }
            finally
            {
                Ui.Config("");
            }
        });
    }
}
