/*
 * Tests for MainForm, the pop-up menu, and its IconGrid: browsing folders, skipping separators,
 * keys and mouse wheel, search, launching, revealing in Explorer, clipboard entries, and loading
 * images in the background. OpenMenu writes Shortcuts.xml, shows a new form and pumps until its
 * private _ready flag is set. Key and Type drive the private handlers by name. The launch and
 * reveal tests run small /bin/sh scripts made executable with chmod, so they need a Unix-like
 * host.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroStart.Tests;

public class MenuTests
{
    private static MainForm OpenMenu(string shortcuts, string rootAttributes = "")
    {
        Ui.Shortcuts(shortcuts, rootAttributes);
        var menu = new MainForm();
        menu.Show();
        Ui.Pump(() => (bool)Ui.Get(menu, "_ready")!);
        return menu;
    }

    private static ListBox List(MainForm menu) => (ListBox)Ui.Get(menu, "_listBox")!;

    private static string Rows(MainForm menu) => string.Join(",", List(menu).Items.Cast<object>());

    /// <summary>
    /// The same KeyEventArgs goes to the list handler only if the form handler left it unhandled,
    /// matching one key press reaching both handlers.
    /// </summary>
    private static void Key(MainForm menu, Keys key)
    {
        var e = new KeyEventArgs(key);
        Ui.Call(menu, "MainForm_KeyDown", menu, e);
        if (!e.Handled) Ui.Call(menu, "ListBox_KeyDown", List(menu), e);
    }

    private static void Type(MainForm menu, string text)
    {
        foreach (var c in text) Ui.Call(menu, "HandleSearchKeyPress", new KeyPressEventArgs(c));
    }

    [Fact]
    public void Menu_lists_the_root_and_walks_into_a_folder_and_back()
    {
        Ui.Run(() =>
        {
            // Items show by name and the separator as an empty row; the label shows the root Name.
            var menu = OpenMenu("<Shortcut Name='A' Path='a'/><Separator/><Folder Name='F'><Shortcut Name='B' Path='b'/></Folder><Clipboard Name='C' Text='c'/>",
                "Name='Start'");
            var list = List(menu);
            var label = (Label)Ui.Get(menu, "_pathLabel")!;
            Assert.Equal("A,,F,C", Rows(menu));
            Assert.Equal("Start", label.Text);

            // The selection steps over the separator in the direction it moves, by keys or wheel.
            list.SelectedIndex = 1;
            Assert.Equal(2, list.SelectedIndex);
            list.SelectedIndex = 1;
            Assert.Equal(0, list.SelectedIndex);
            // A wheel delta of -120 moves down one step from 0, so the selection lands on 2, past
            // the separator.
            Ui.Call(menu, "ListBox_MouseWheel", list, new HandledMouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            Assert.Equal(2, list.SelectedIndex);

            // Enter opens the folder: the list starts with a ".." row and the label adds the
            // folder name after a backslash. Backspace goes back and selects the folder again.
            Key(menu, Keys.Enter);
            Assert.Equal("..,B", Rows(menu));
            Assert.Equal("Start\\F", label.Text);
            Key(menu, Keys.Back);
            Assert.Equal("A,,F,C", Rows(menu));
            Assert.Equal(2, list.SelectedIndex);

            // Escape inside a folder returns to the parent; Escape at the root closes the menu.
            Key(menu, Keys.Enter);
            Key(menu, Keys.Escape);
            Assert.Equal("A,,F,C", Rows(menu));
            Key(menu, Keys.Escape);
            Assert.True(menu.IsDisposed);

            menu = OpenMenu("<Shortcut Name='A' Path='a'/>");
            // Losing activation also closes the menu.
            Ui.Call(menu, "OnDeactivate", EventArgs.Empty);
            Assert.True(menu.IsDisposed);
        });
    }

    [Fact]
    public void Icon_grid_shows_the_columns_and_moves_within_its_edges()
    {
        Ui.Run(() =>
        {
            // The back-arrow cell plus five shortcuts make six cells, two rows of three. The grid
            // hides the list, and its preferred size is 3 cells wide by 2 high.
            var menu = OpenMenu("<Folder Name='G' IconsOnly='true' Columns='3' DisplayName='true'>" +
                string.Concat(Enumerable.Range(1, 5).Select(i => $"<Shortcut Name='S{i}' Path='s'/>")) + "</Folder>");
            Key(menu, Keys.Enter);
            var grid = (IconGrid)Ui.Get(menu, "_grid")!;
            Assert.False(List(menu).Visible);
            Assert.Equal(3 * (int)Ui.Get(grid, "_cellW")!, grid.PreferredGridSize.Width);
            Assert.Equal(2 * (int)Ui.Get(grid, "_cellH")!, grid.PreferredGridSize.Height);

            void Press(Keys key) => Ui.Call(grid, "OnKeyDown", new KeyEventArgs(key));
            // Up in the top row stays at 0, Right then Down goes 0 to 1 to 4, Down in the last row
            // stays at 4, and Up returns to 1.
            Press(Keys.Up);
            Assert.Equal(0, grid.SelectedIndex);
            Press(Keys.Right);
            Press(Keys.Down);
            Assert.Equal(4, grid.SelectedIndex);
            Press(Keys.Down);
            Assert.Equal(4, grid.SelectedIndex);
            Press(Keys.Up);
            Assert.Equal(1, grid.SelectedIndex);

            // Cell 0 is the back arrow: Enter on it returns to the root list.
            Press(Keys.Left);
            Press(Keys.Return);
            // Pumps until the grid field is null; the list then shows the root again.
            Ui.Pump(() => Ui.Get(menu, "_grid") == null);
            Assert.True(List(menu).Visible);
            Assert.Equal("G", Rows(menu));
        });
    }

    [Fact]
    public void Typing_searches_the_subtree_and_editing_it_back_restores_the_folder()
    {
        Ui.Run(() =>
        {
            var menu = OpenMenu("<Shortcut Name='Alpha' Path='a'/><Folder Name='Alps'><Clipboard Name='alphabet' Text='x'/><Shortcut Name='Beta' Path='b'/></Folder>");
            var label = (Label)Ui.Get(menu, "_pathLabel")!;
            // Search looks through the whole subtree ignoring case, so "aL" lists Alpha and
            // alphabet from inside Alps as one flat list. Left moves the caret, which the label
            // shows as a bar.
            Type(menu, "aL");
            Assert.Equal("Alpha,alphabet", Rows(menu));
            Key(menu, Keys.Left);
            Assert.Equal("a|L", label.Text);
            // Delete removes the character after the caret, leaving "a", which also matches Beta;
            // Right moves the caret back to the end.
            Key(menu, Keys.Delete);
            Key(menu, Keys.Right);
            Assert.Equal("a|", label.Text);
            Assert.Equal("Alpha,alphabet,Beta", Rows(menu));
            // Backspace empties the search, which ends search mode and brings back the root list.
            Key(menu, Keys.Back);
            Assert.Equal("Alpha,Alps", Rows(menu));
            Assert.False((bool)Ui.Get(menu, "_searchActive")!);

            // A search with no match gives an empty list, and Escape ends the search without
            // closing the menu.
            Type(menu, "zz");
            Assert.Equal("", Rows(menu));
            Key(menu, Keys.Escape);
            Assert.Equal("Alpha,Alps", Rows(menu));
            Assert.False(menu.IsDisposed);
        });
    }

    [Fact]
    public void Launch_runs_the_target_with_its_arguments_and_folder_or_says_why_not()
    {
        Ui.Run(() =>
        {
            // The script writes its arguments and its working folder into a file beside itself.
            // The path names it through an environment variable that the launch expands.
            var dir = Ui.Temp("launch");
            var script = Path.Combine(dir, "launch.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$0.out\"\npwd >> \"$0.out\"\n");
            Chmod(script);
            Environment.SetEnvironmentVariable("RS_LAUNCH", dir);
            var menu = OpenMenu("<Shortcut Name='Go' Path='%RS_LAUNCH%/launch.sh' Args='one two' StartIn='/tmp'/>");
            // Launching closes the menu. The output shows Args arrive as "one two" and StartIn
            // becomes the working folder.
            Key(menu, Keys.Enter);
            Assert.True(menu.IsDisposed);
            Ui.Pump(() => File.Exists(script + ".out") && File.ReadAllLines(script + ".out").Length == 2);
            Assert.Equal(new[] { "one two", "/tmp" }, File.ReadAllLines(script + ".out"));

            menu = OpenMenu("<Shortcut Name='Gone' Path='/no/such/file'/>");
            // A missing target shows a message naming the entry, and the menu stays open.
            var said = Ui.Answer(DialogResult.OK);
            Key(menu, Keys.Enter);
            Assert.Contains("Could not launch \"Gone\"", said());
            Assert.False(menu.IsDisposed);
        });
    }

    [Fact]
    public void Reveal_hands_the_file_or_a_shortcut_target_to_explorer()
    {
        Ui.Run(() =>
        {
            var dir = Ui.Temp("reveal");
            var explorer = Path.Combine(dir, "explorer.exe");
            // This script, named explorer.exe and put first on PATH, records each argument line it
            // receives.
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$@\" >> \"$0.out\"\n");
            Chmod(explorer);
            var target = Path.Combine(dir, "target.txt");
            File.WriteAllText(target, "");
            var lnk = Path.Combine(dir, "link.lnk");
            File.WriteAllText(lnk, "TargetPath=" + target);
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                var menu = OpenMenu("<Shortcut Name='T' Path='t'/>");
                // Revealing a plain file passes /select with its path and closes the menu.
                // Revealing a .lnk selects its TargetPath, so both recorded lines hold the same
                // target.
                Ui.Call(menu, "RevealInExplorer", new ShortcutNode("T", target, "", ""));
                Assert.True(menu.IsDisposed);
                menu = OpenMenu("<Shortcut Name='T' Path='t'/>");
                Ui.Call(menu, "RevealInExplorer", new ShortcutNode("L", lnk, "", ""));
                Ui.Pump(() => File.Exists(explorer + ".out") && File.ReadAllLines(explorer + ".out").Length == 2);
                Assert.Equal(new[] { $"/select,{target}", $"/select,{target}" }, File.ReadAllLines(explorer + ".out"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        });
    }

    [Fact]
    public void Clipboard_entry_copies_its_text_and_closes()
    {
        Ui.Run(() =>
        {
            var menu = OpenMenu("<Clipboard Name='C' Text='copied text'/>");
            // Enter on a clipboard entry puts its Text on the clipboard and closes the menu.
            Key(menu, Keys.Enter);
            Assert.True(menu.IsDisposed);
            Assert.Equal("copied text", Clipboard.GetText());
        });
    }

    [Fact]
    public void Item_image_loads_in_the_background()
    {
        Ui.Run(() =>
        {
            var png = Path.Combine(Ui.Temp("picture"), "p.png");
            using (var bitmap = new Bitmap(7, 5)) bitmap.Save(png);
            // The test pumps until the node's Image is set, then checks it has the 7x5 size of the
            // file.
            var menu = OpenMenu($"<Shortcut Name='P' Path='p' Image='{png}'/>");
            var node = (Node)List(menu).Items[0];
            Ui.Pump(() => node.Image != null);
            Assert.Equal(new Size(7, 5), node.Image!.Size);
        });
    }

    /// <summary>
    /// Waits for chmod to finish so the script can run before it is started.
    /// </summary>
    internal static void Chmod(string path) =>
        System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"")!.WaitForExit();
}
