/*
 * Tests for program-wide behaviour: expanding the path token, the startup context that waits for a
 * taskbar pin and answers the two signal events, opening a URL through the shell, loading settings
 * with a fallback for each field, seeding the data folder, parsing and caching the shortcut file,
 * and fitting an image into a rectangle. The tests that need forms run their bodies through Ui.Run
 * on the shared UI thread. They set up files with Ui.Pin, Ui.Shortcuts and Ui.Config, so each test
 * resets any shared state it changes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RetroStart.Tests;

public class AppTests
{
    [Fact]
    public void ExpandAppPath_expands_the_token_in_any_case_and_never_twice()
    {
        // With the real AppPath the token is replaced by that path, and a string without the token
        // comes back unchanged.
        Assert.Equal(App.AppPath + "\\x.png", App.ExpandAppPath("%APP_PATH%\\x.png"));
        Assert.Equal("plain", App.ExpandAppPath("plain"));

        // AppPath is a public static field, so reflection can set it to a value that itself holds
        // the token; the finally block puts the real value back for later tests.
        var field = typeof(App).GetField(nameof(App.AppPath), BindingFlags.Static | BindingFlags.Public)!;
        var original = App.AppPath;
        field.SetValue(null, "/a/%app_path%");
        try
        {
            // Each token is matched ignoring case and replaced once, so "%app_path%/b|%App_Path%"
            // becomes "/a/%app_path%/b|/a/%app_path%", and the token inside the inserted value is
            // left as it is.
            Assert.Equal("/a/%app_path%/b|/a/%app_path%", App.ExpandAppPath("%app_path%/b|%App_Path%"));
        }
        finally
        {
            field.SetValue(null, original);
        }
    }

    /// <summary>
    /// Creates the context with fresh auto-reset events and pumps for 300 ms so its first forms
    /// appear; the returned function reports whether ThreadExit has fired.
    /// </summary>
    private static (Func<bool> Ended, EventWaitHandle Menu, EventWaitHandle Config) Start(bool configMode)
    {
        var menu = new EventWaitHandle(false, EventResetMode.AutoReset);
        var config = new EventWaitHandle(false, EventResetMode.AutoReset);
        var context = new BackgroundContext(configMode, menu, config);
        var ended = false;
        context.ThreadExit += (_, _) => ended = true;
        Ui.Pump(() => false, 300);
        return (() => ended, menu, config);
    }

    private static T[] Open<T>() => Application.OpenForms.OfType<T>().ToArray();

    [Fact]
    public void Pin_gate_opens_the_help_until_pinned_and_closing_it_ends_the_program()
    {
        Ui.Run(() =>
        {
            // IsPinned is false with no pin folder and false for a pin to another program. It is
            // true for a pin to this executable written in upper case under another file name, so
            // the target is compared ignoring case and the file name does not matter.
            Ui.Pin(null);
            Assert.False(TaskbarPin.IsPinned());
            Ui.Pin("/usr/bin/other.exe");
            Assert.False(TaskbarPin.IsPinned());
            Ui.Pin(Application.ExecutablePath.ToUpperInvariant(), "Other.lnk");
            Assert.True(TaskbarPin.IsPinned());
            Ui.Pin(null);

            // With no pin, starting shows only the pin help and no menu, and closing the help ends
            // the context.
            var (ended, _, _) = Start(false);
            var help = Assert.Single(Open<PinHelpForm>());
            Assert.Empty(Open<MainForm>());
            help.Close();
            Assert.True(ended());
        });
    }

    [Fact]
    public void Single_instance_signals_show_the_menu_again_or_one_editor()
    {
        Ui.Run(() =>
        {
            // The pin lets the gate pass, so the menu opens at once.
            Ui.Pin(Application.ExecutablePath);
            Ui.Shortcuts("<Shortcut Name='A' Path='a'/>");
            var (_, menuEvent, configEvent) = Start(false);
            var first = Assert.Single(Open<MainForm>());

            // The config event opens one editor; a second signal while it is open leaves that same
            // editor as the only one.
            configEvent.Set();
            Ui.Pump(() => Open<ConfigForm>().Length > 0);
            var editor = Assert.Single(Open<ConfigForm>());
            configEvent.Set();
            Ui.Pump(() => false, 300);
            Assert.Same(editor, Assert.Single(Open<ConfigForm>()));

            // The menu event opens a new menu and disposes the one that was open.
            menuEvent.Set();
            Ui.Pump(() => Open<MainForm>().Any(m => m != first));
            Assert.NotSame(first, Assert.Single(Open<MainForm>()));
            Assert.True(first.IsDisposed);
        });
    }

    [Fact]
    public void Close_process_ends_the_program_when_the_editor_closes()
    {
        Ui.Run(() =>
        {
            Ui.Pin(Application.ExecutablePath);
            Ui.Shortcuts("");
            var (ended, _, _) = Start(true);
            var editor = Assert.Single(Open<ConfigForm>());
            try
            {
                // Close Process by itself leaves the context running; the context ends only when
                // the editor closes. The finally block clears the static flag so it does not carry
                // into other tests.
                Ui.Click(editor, "Close Process");
                Assert.False(ended());
                editor.Close();
                Assert.True(ended());
            }
            finally
            {
                App.CloseProcessRequested = false;
            }
        });
    }

    [Fact]
    public void OpenUrl_hands_the_target_to_the_shell_and_swallows_failures()
    {
        // The script creates a marker file named after itself, so the marker appearing within
        // about four seconds (200 polls of 20 ms) shows the shell ran it. The missing path must
        // return without throwing.
        var script = Path.Combine(Ui.Temp("open"), "open.sh");
        File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.ran\"\n");
        MenuTests.Chmod(script);
        App.OpenUrl(script);
        for (var i = 0; i < 200 && !File.Exists(script + ".ran"); i++) Thread.Sleep(20);
        Assert.True(File.Exists(script + ".ran"));
        App.OpenUrl("/no/such/thing");
    }

    [Fact]
    public void Settings_fall_back_one_by_one_and_ignore_the_culture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // German formatting uses a comma as the decimal separator, so reading 12.5 correctly shows
        // that loading ignores the thread culture.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Each bad field falls back on its own: 12.5 is kept, "abc" gives line size 40, -3
            // gives icon size 24, and TRUE counts as true.
            Ui.Config("<TextSize>12.5</TextSize><LineSize>abc</LineSize><IconSize>-3</IconSize><DarkTheme>TRUE</DarkTheme>");
            Assert.Equal(new AppConfig(12.5f, 40, 24, true), AppConfig.Load());
            // A text size of 0 falls back to 11, valid 30 and 16 are kept, and "yes" is not read
            // as true.
            Ui.Config("<TextSize>0</TextSize><LineSize>30</LineSize><IconSize>16</IconSize><DarkTheme>yes</DarkTheme>");
            Assert.Equal(new AppConfig(11f, 30, 16, false), AppConfig.Load());
            // A file that is not XML gives every default: 11, 40, 24, false.
            File.WriteAllText(App.ConfigPath, "not xml");
            Assert.Equal(new AppConfig(11f, 40, 24, false), AppConfig.Load());
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
            Ui.Config("");
        }
    }

    [Fact]
    public void Data_folder_is_seeded_once_from_the_defaults()
    {
        // With the config removed and a user shortcut file in place, resolving copies
        // Default.Config.xml from the base folder and keeps the existing Shortcuts.xml. It returns
        // DataDirectory, not BaseDirectory.
        File.Delete(App.ConfigPath);
        File.WriteAllText(App.ShortcutsPath, "<Shortcuts Name='Mine'/>");
        var resolved = (string)Ui.Call(typeof(App), "ResolveDataDirectory")!;
        Assert.Equal(App.DataDirectory, resolved);
        Assert.NotEqual(App.BaseDirectory, resolved);
        Assert.Equal(File.ReadAllText(Path.Combine(App.BaseDirectory, "Default.Config.xml")), File.ReadAllText(App.ConfigPath));
        Assert.Equal("<Shortcuts Name='Mine'/>", File.ReadAllText(App.ShortcutsPath));
    }

    [Fact]
    public void Shortcut_file_rules()
    {
        // A Shortcut with no Path and an unknown element are dropped, and SEPARATOR matches in any
        // case. Tokens expand in Path, Args and Image, the root name is trimmed, and the folder's
        // bad IconsOnly, Columns and SizeFactor become false, 0 and 1.
        Ui.Shortcuts("<Shortcut Name='NoPath'/><SEPARATOR/><Unknown/><Shortcut Name='Here' Path='%app_path%/x' Args='%APP_PATH%' Image='%app_path%/i.png'/>"
            + "<Folder Name='F' IconsOnly='yes' Columns='-2' SizeFactor='0'/>", "Name=' Menu '");
        var root = ShortcutCache.GetRoot();
        Assert.Equal("Menu", root.Name);
        Assert.Equal(3, root.Children.Count);
        Assert.IsType<SeparatorNode>(root.Children[0]);
        var here = (ShortcutNode)root.Children[1];
        Assert.Equal((App.AppPath + "/x", App.AppPath, App.AppPath + "/i.png"), (here.Path, here.Arguments, here.ImagePath));
        var folder = (FolderNode)root.Children[2];
        Assert.Equal((false, 0, 1f), (folder.IconsOnly, folder.Columns, folder.SizeFactor));

        // The tree is read again only when the file's write time changes.
        var stamp = File.GetLastWriteTimeUtc(App.ShortcutsPath);
        // New content with the old write time still returns the same root object. One second later
        // the new content is read; its root has no Name, which reads as Root.
        File.WriteAllText(App.ShortcutsPath, "<Shortcuts/>");
        File.SetLastWriteTimeUtc(App.ShortcutsPath, stamp);
        Assert.Same(root, ShortcutCache.GetRoot());
        File.SetLastWriteTimeUtc(App.ShortcutsPath, stamp.AddSeconds(1));
        Assert.Equal("Root", ShortcutCache.GetRoot().Name);
    }

    [Fact]
    public void FitRect_fits_and_centres_or_fills()
    {
        // A 100x50 image in a 40x40 box scales to 40x20 and is centred: y = 10 + (40 - 20) / 2 =
        // 20. An empty size fills the whole box.
        Assert.Equal(new Rectangle(5, 20, 40, 20), Theme.FitRect(new Size(100, 50), new Rectangle(5, 10, 40, 40)));
        Assert.Equal(new Rectangle(5, 10, 40, 40), Theme.FitRect(Size.Empty, new Rectangle(5, 10, 40, 40)));
    }
}
