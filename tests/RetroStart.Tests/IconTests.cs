/*
 * Tests for AppIcon, which makes icons from the root Image of Shortcuts.xml. SyncTaskbar writes a
 * generated icon file and points this program's pin at it, or deletes the file and points back at
 * the executable when there is no image. Apply gives each form one shared window icon. RootImage
 * writes a solid red 40x20 PNG and sets it as the root Image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RetroStart.Tests;

public class IconTests
{
    private static string RootImage()
    {
        var png = Path.Combine(Ui.Temp("root-image"), "root.png");
        using (var bitmap = new Bitmap(40, 20))
        {
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Red);
            bitmap.Save(png);
        }
        Ui.Shortcuts("", $"Image='{png}'");
        return png;
    }

    [Fact]
    public void Taskbar_icon_follows_the_root_image()
    {
        RootImage();
        Ui.Pin(Application.ExecutablePath);
        // The expected location is the generated icon file with index 0. The pin for another
        // program already holds that location, to show the sync leaves other pins alone.
        var ico = App.RootIconPath + ",0";
        Ui.Pin("/usr/bin/other.exe", "Other.lnk");
        File.AppendAllText(Path.Combine(Ui.PinFolder, "Other.lnk"), "IconLocation=" + ico);

        // The file starts with eight fixed bytes, and the 32-bit fields at offsets 14 and 18 give
        // the length and start of the data. From byte 22 to the end lies a 256x256 PNG, scaled
        // from the 40x20 image.
        AppIcon.SyncTaskbar();
        Assert.Equal(ico, Ui.PinnedLine("IconLocation"));
        var bytes = File.ReadAllBytes(App.RootIconPath);
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 0, 0 }, bytes.Take(8));
        Assert.Equal(22, BitConverter.ToInt32(bytes, 18));
        Assert.Equal(bytes.Length - 22, BitConverter.ToInt32(bytes, 14));
        using (var png = Image.FromStream(new MemoryStream(bytes, 22, bytes.Length - 22)))
            Assert.Equal(new Size(256, 256), png.Size);

        // With no root image, the pin points at the executable's icon 0 and the generated file is
        // gone. The other program's pin keeps its location.
        Ui.Shortcuts("");
        AppIcon.SyncTaskbar();
        Assert.Equal(Application.ExecutablePath + ",0", Ui.PinnedLine("IconLocation"));
        Assert.False(File.Exists(App.RootIconPath));
        Assert.Equal(ico, Ui.PinnedLine("IconLocation", "Other.lnk"));
        Ui.Pin(null);
    }

    [Fact]
    public void Window_icon_is_made_once_from_the_root_image()
    {
        Ui.Run(() =>
        {
            RootImage();
            using var first = new Form();
            using var second = new Form();
            // Both forms get the very same 64x64 Icon instance, and its centre pixel is red, so
            // the icon is built once from the image and shared.
            AppIcon.Apply(first);
            AppIcon.Apply(second);
            Assert.Equal(new Size(64, 64), first.Icon.Size);
            Assert.Same(first.Icon, second.Icon);
            using var bitmap = first.Icon.ToBitmap();
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(32, 32).ToArgb());
        });
    }
}
