/*
 * Builds a fixed dialog that explains taskbar pinning, sizes its wrapped label and Close button
 * from the font height, and applies the dark theme when it is on.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RetroStart
{
    /// <summary>
    /// Small "how to pin" window, used because the preferred way to combat the old boring taskbar is taskbar pinning.
    /// </summary>
    public sealed class PinHelpForm : Form
    {
        public PinHelpForm()
        {
            Font = new Font(App.UiFontName, App.Config.TextSize);
            Text = $"RetroStart {App.Version} - Pin to Taskbar";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;

            // Every margin scales with the font, and the label wraps at 24 font heights; a
            // 16-pixel font height gives a 384-pixel cap and 16-pixel margins.
            int pad = Font.Height;
            var label = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(pad * 24, 0),
                Location = new Point(pad, pad),
                Text = "Right-click the RetroStart icon on the taskbar and select \"Pin to taskbar\".\n\n" +
                       "Then open it from the pinned icon. Hold ALT to open the editor.",
            };
            Controls.Add(label);

            var ok = new Button { Text = "Close", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            ok.Padding = new Padding(pad, pad / 4, pad, pad / 4);
            ok.Click += (_, _) => Close();
            Controls.Add(ok);

            Size labelSize = label.PreferredSize;
            Size okSize = ok.PreferredSize;
            int w = labelSize.Width + pad * 2;
            // The button is centred under the label one pad below it, and the client height ends
            // one pad under the button.
            ok.Location = new Point((w - okSize.Width) / 2, pad + labelSize.Height + pad);
            ClientSize = new Size(w, ok.Location.Y + okSize.Height + pad);

            // Enter and Escape both close the window.
            AcceptButton = ok;
            CancelButton = ok;
            if (Theme.Dark)
                Theme.ApplyDark(this);

            Shown += (_, _) =>
            {
                // Switching TopMost on and off lifts the window above others once without leaving
                // it pinned on top.
                TopMost = true;
                TopMost = false;
                Activate();
            };
        }
    }
}
