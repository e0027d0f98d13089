/*
 * Test scaffolding. The static constructor starts one STA thread that runs queued actions in
 * order, and Run queues a test body there and blocks until it finishes, so every form and timer
 * lives on that thread. The other helpers are called from inside such a body: Pump runs the
 * message loop, Answer and the watchdog in Run act on message boxes from timer ticks, and
 * Shortcuts, Config and Pin write the files the program reads. Call and Get reach members by name
 * through reflection. Parallel test runs are turned off for the assembly because all tests share
 * this thread and these files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RetroStart.Tests;

/// <summary>Runs every test body on one UI thread and gives the tests the program's data files.</summary>
internal static class Ui
{
    /// <summary>
    /// Work waiting for the UI thread. Its consuming loop never ends, and the thread is a
    /// background thread so it does not keep the process alive.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = new();
    /// <summary>
    /// Write-time counter that starts one day back. Each Shortcuts call adds a second, so every
    /// write gets a new time even when real writes fall within one clock tick.
    /// </summary>
    private static DateTime _stamp = DateTime.UtcNow.AddDays(-1);

    static Ui()
    {
        var thread = new Thread(() => { foreach (var work in Queue.GetConsumingEnumerable()) work(); })
        {
            IsBackground = true,
        };
        // Windows Forms and the clipboard need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            // A message box that no test answers is closed and fails the test instead of hanging it.
            Form? seen = null;
            // Checks every second. A message box found on two ticks in a row has not been
            // answered, so it is cancelled and only the first failure is kept.
            using var watchdog = new System.Windows.Forms.Timer { Interval = 1000 };
            watchdog.Tick += (_, _) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box != null && box == seen)
                {
                    failure ??= new Exception("Unanswered message box: " + Get(box, "msgbox_text"));
                    box.DialogResult = DialogResult.Cancel;
                }
                seen = box;
            };
            watchdog.Start();
            try { body(); }
            catch (Exception ex) { failure ??= ex; }
            finally
            {
                // Disposes every form still open, so the next test starts with none.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        // Waits at most one minute. A failure is thrown again on the calling thread, wrapped with
        // the original as the inner exception.
        if (!done.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("UI thread hung");
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>
    /// Calls DoEvents every 10 ms until the condition holds or time runs out, then once more. It
    /// does not report a timeout, so callers assert afterwards.
    /// </summary>
    public static void Pump(Func<bool> until, int milliseconds = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!until() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    public static string Temp(string name)
    {
        // Deletes and recreates the folder under the user profile, so each call starts empty.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tests", name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes Shortcuts.xml with a new write time, so the cache reloads it.</summary>
    public static void Shortcuts(string body, string rootAttributes = "")
    {
        File.WriteAllText(App.ShortcutsPath, $"<Shortcuts {rootAttributes}>{body}</Shortcuts>");
        File.SetLastWriteTimeUtc(App.ShortcutsPath, _stamp = _stamp.AddSeconds(1));
    }

    public static void Config(string body)
    {
        File.WriteAllText(App.ConfigPath, $"<Config>{body}</Config>");
        App.ReloadConfig();
    }

    public static string PinFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

    /// <summary>Pins a shortcut (the shell stand-in's format) to the target, or removes the pins.</summary>
    public static void Pin(string? target, string name = "RetroStart.lnk")
    {
        // A null target deletes the whole pin folder, removing every pin and not just the named
        // one.
        if (target == null)
        {
            if (Directory.Exists(PinFolder)) Directory.Delete(PinFolder, true);
            return;
        }
        Directory.CreateDirectory(PinFolder);
        File.WriteAllText(Path.Combine(PinFolder, name), "TargetPath=" + target + "\n");
    }

    /// <summary>
    /// Returns the text after "key=" on the first matching line, or an empty string when no line
    /// matches.
    /// </summary>
    public static string PinnedLine(string key, string name = "RetroStart.lnk") =>
        File.ReadAllLines(Path.Combine(PinFolder, name)).FirstOrDefault(l => l.StartsWith(key + "="))?.Substring(key.Length + 1) ?? "";

    /// <summary>Answers the next message box with the given button, returning what it said.</summary>
    public static Func<string> Answer(DialogResult answer)
    {
        var said = "";
        // Polls every 50 ms and disposes itself when it finds the first box, so one call answers
        // one box. The returned function reads the text later.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
            if (box == null) return;
            timer.Dispose();
            said = (string?)Get(box, "msgbox_text") ?? "";
            box.DialogResult = answer;
        };
        timer.Start();
        return () => said;
    }

    /// <summary>Clicks the button with this text anywhere inside the form.</summary>
    public static void Click(Control form, string text)
    {
        // Walks every descendant control recursively; First throws when no button has the text.
        static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        Call(All(form).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);
    }

    public static object? Call(object target, string method, params object?[] args)
    {
        // A Type target calls a static method. The exception from inside the call is thrown again
        // unwrapped, so tests see its real type.
        var type = target as Type ?? target.GetType();
        var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        try { return info.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    public static object? Get(object target, string field)
    {
        var type = target as Type ?? target.GetType();
        // Walks up the base types because GetField does not return private fields declared in a
        // base class; returns null when no type has the field.
        for (; type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (info != null) return info.GetValue(target is Type ? null : target);
        }
        return null;
    }
}
