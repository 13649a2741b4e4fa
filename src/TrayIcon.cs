/*
 * Shows a notification-area icon loaded from an embedded resource, with a context menu from
 * TrayMenu.Build wired to the open, settings and quit callbacks, and a double-click that also
 * calls open. Dispose hides the icon, then frees the menu and the icon.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SydaZa;

// System tray icon for SydaZa:
// a NotifyIcon with a context menu and a double-click to open.
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    /// <summary>
    /// Keeps "en" or "nn", and any other value, null included, becomes "nb", so "de" gives "nb".
    /// </summary>
    public static string ParseLang(string? lang) => lang is "en" or "nn" ? lang : "nb";

    public TrayIcon(Action open, Action settings, Action quit,
        Func<string> language)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("tray.ico")!;
        _icon = new NotifyIcon
        {
            Icon = new Icon(stream),
            Text = "SydaZa",
            Visible = true,
            ContextMenuStrip = TrayMenu.Build(open, settings, quit, language)
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
