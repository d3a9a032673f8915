/*
 * Remembers each window's position, size and maximized state under a key in SettingsManager and
 * restores them when the window is tracked again. Track applies the saved state at once and saves
 * it again when the window raises Closing.
 */
using System.Windows;

namespace LorroFen.Services
{
    public class WindowStateService
    {
        private readonly SettingsManager _settings;

        public WindowStateService(SettingsManager settings)
        {
            _settings = settings;
        }

        public void Track(Window window, string windowKey)
        {
            Apply(window, windowKey);

            window.Closing += delegate
            {
                Save(window, windowKey);
            };
        }

        public void Apply(Window window, string windowKey)
        {
            WindowStateData saved = _settings.Get<WindowStateData>(windowKey, null);

            // No stored entry, or a width of zero or less, leaves the window's own size and
            // startup location unchanged.
            if (saved == null || saved.Width <= 0)
                return;

            // Manual makes WPF use Left and Top instead of centring the window.
            window.WindowStartupLocation = WindowStartupLocation.Manual;

            window.Left = saved.Left;
            window.Top = saved.Top;
            window.Width = saved.Width;
            window.Height = saved.Height;

            // Normal bounds are set first, so leaving the maximized state returns the window to
            // them.
            if (saved.IsMaximized)
                window.WindowState = WindowState.Maximized;
        }

        public void Save(Window window, string windowKey)
        {
            WindowStateData data = new WindowStateData
            {
                IsMaximized = window.WindowState == WindowState.Maximized
            };

            // While a window is maximized or minimized, Top/Left/Width/Height give the maximized
            // area or the off-screen icon. RestoreBounds holds the normal bounds, so the next
            // restore is neither screen-sized nor off-screen.
            if (window.WindowState != WindowState.Normal)
            {
                data.Top = window.RestoreBounds.Top;
                data.Left = window.RestoreBounds.Left;
                data.Width = window.RestoreBounds.Width;
                data.Height = window.RestoreBounds.Height;
            }
            else
            {
                data.Top = window.Top;
                data.Left = window.Left;
                data.Width = window.Width;
                data.Height = window.Height;
            }

            // Overwrites any previous entry for this key.
            _settings.Set(windowKey, data);
        }
    }

    public class WindowStateData
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsMaximized { get; set; }
    }
}
