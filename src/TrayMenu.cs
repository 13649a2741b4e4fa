using System;
using System.Drawing;
using System.Windows.Forms;

namespace SydaZa;

// The tray icon's context menu: open, settings and quit, in the app's language and theme.
internal static class TrayMenu
{
    /// <summary>
    /// Follows the app theme, set by MainWindow from the page; the web UI starts dark. Read each
    /// time the menu opens, so a change shows at the next opening.
    /// </summary>
    public static bool Dark { get; set; } = true;

    public static ContextMenuStrip Build(Action open, Action settings, Action quit, Func<string> language)
    {
        var menu = new ContextMenuStrip();
        // Bold marks the default item: a double-click on the icon does the same.
        var openItem = new ToolStripMenuItem { Font = new Font(menu.Font, FontStyle.Bold) };
        var settingsItem = new ToolStripMenuItem();
        var quitItem = new ToolStripMenuItem();
        openItem.Click += (_, _) => open();
        settingsItem.Click += (_, _) => settings();
        quitItem.Click += (_, _) => quit();
        menu.Items.AddRange(new ToolStripItem[] { openItem, settingsItem, new ToolStripSeparator(), quitItem });

        // Texts and colours are set as the menu opens, so it shows the language and theme known
        // at that moment; language() also starts a refresh for the next opening.
        menu.Opening += (_, _) =>
        {
            (openItem.Text, settingsItem.Text, quitItem.Text) = language() switch
            {
                "en" => ("Open SydaZa", "Settings", "Quit"),
                "nn" => ("Opne SydaZa", "Innstillingar", "Avslutt"),
                _ => ("Åpne SydaZa", "Innstillinger", "Avslutt"),
            };
            menu.Renderer = new ToolStripProfessionalRenderer(new Colours(Dark));
            menu.ForeColor = Dark ? Color.FromArgb(0xF2, 0xF2, 0xF4) : Color.FromArgb(0x14, 0x14, 0x17);
        };
        return menu;
    }

    // NoticeToast's palette: its tile as the background, its edge for borders and the hovered item.
    private sealed class Colours(bool dark) : ProfessionalColorTable
    {
        private readonly Color _back = dark ? Color.FromArgb(0x14, 0x14, 0x18) : Color.White;
        private readonly Color _edge = dark ? Color.FromArgb(0x26, 0x26, 0x2C) : Color.FromArgb(0xD3, 0xD3, 0xDB);

        public override Color ToolStripDropDownBackground => _back;
        public override Color ImageMarginGradientBegin => _back;
        public override Color ImageMarginGradientMiddle => _back;
        public override Color ImageMarginGradientEnd => _back;
        public override Color MenuBorder => _edge;
        public override Color MenuItemBorder => _edge;
        public override Color MenuItemSelected => _edge;
        public override Color SeparatorDark => _edge;
        public override Color SeparatorLight => _back;
    }
}
