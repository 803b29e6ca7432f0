/*
 * Builds a fixed-size WPF dialog in code that shows the screensaver settings in combo boxes, check
 * boxes and a seed text box, filled from the settings object passed in. Pressing OK copies every
 * control back onto that same object, sanitises and saves it, and closes the dialog with a true
 * result. Abbrechen is the cancel button, so it closes without touching the object. Given a native
 * owner handle, the dialog is owned by that window and centred on it; otherwise it is centred on
 * the screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PixelPfusch.Host;

namespace PixelPfusch.App.Screensaver;

/// <summary>The /c dialog: edits the screensaver settings; OK sanitises and saves them, Abbrechen discards.</summary>
public sealed class ScreensaverSettingsWindow : Window
{
    private readonly ScreensaverSettings _settings;
    private readonly ComboBox _workers, _speed, _scale, _visitors;
    private readonly CheckBox _allMonitors, _midRound, _realSky;
    private readonly TextBox _seed;

    public ScreensaverSettingsWindow(ScreensaverSettings settings, nint owner)
    {
        _settings = settings;
        Title = "PixelPfusch – Bildschirmschoner";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // An owner handle of 0 means there is no owner window, so the dialog centres on the screen
        // instead.
        WindowStartupLocation = owner != 0 ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        // WindowInteropHelper lets a native window handle, not only a WPF window, own this dialog.
        if (owner != 0) new WindowInteropHelper(this).Owner = owner;

        // Settings come sanitised from Load, so every index is in range.
        _workers = Combo(Enumerable.Range(1, 16).Select(n => n.ToString()), settings.WorkerCount - 1);
        _speed = Combo(ScreensaverSettings.SpeedLabels, settings.SpeedIndex);
        // "automatisch" takes index 0, so PixelScale 0 is shown as automatic and index n stands
        // for scale n.
        _scale = Combo(Enumerable.Range(1, 8).Select(n => n.ToString()).Prepend("automatisch"), settings.PixelScale);
        _visitors = Combo(ScreensaverSettings.VisitorLabels, settings.Visitors);
        _allMonitors = new CheckBox { Content = "Auf allen Monitoren", IsChecked = settings.AllMonitors };
        _midRound = new CheckBox { Content = "Mitten in einer Runde beginnen", IsChecked = settings.StartMidRound };
        _realSky = new CheckBox { Content = "Echter Himmel (Tageszeit und Jahreszeiten)", IsChecked = settings.RealSky };
        _seed = new TextBox { Text = settings.Seed.ToString() };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => Save();
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, MinWidth = 80 };
        var panel = new StackPanel { Margin = new Thickness(12), MinWidth = 300 };
        foreach (var (label, control) in new (string?, Control)[]
        {
            ("Arbeiter", _workers), ("Geschwindigkeit", _speed), ("Pixelgröße", _scale), ("Besucher", _visitors),
            (null, _allMonitors), (null, _midRound), (null, _realSky), ("Startwert (0 = zufällig)", _seed)
        })
        {
            // Labelled controls get a caption above them. Check boxes carry their own text, so
            // they only get the top spacing.
            if (label != null) panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
            else control.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(control);
        }
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0), Children = { ok, cancel }
        });
        Content = panel;
    }

    /// <summary>
    /// The items are copied into a list before the selected index is applied to them.
    /// </summary>
    private static ComboBox Combo(IEnumerable<string> items, int selected) =>
        new() { ItemsSource = items.ToList(), SelectedIndex = selected };

    private void Save()
    {
        _settings.WorkerCount = _workers.SelectedIndex + 1;
        _settings.SpeedIndex = _speed.SelectedIndex;
        _settings.PixelScale = _scale.SelectedIndex;
        _settings.Visitors = _visitors.SelectedIndex;
        _settings.AllMonitors = _allMonitors.IsChecked == true;
        _settings.StartMidRound = _midRound.IsChecked == true;
        _settings.RealSky = _realSky.IsChecked == true;
        // Text that is no whole number keeps the previous seed.
        if (int.TryParse(_seed.Text.Trim(), out var seed)) _settings.Seed = seed;
        // Sanitize runs before Save, so out-of-range values never reach the file. Setting
        // DialogResult afterwards closes the dialog and makes ShowDialog return true.
        _settings.Sanitize().Save();
        DialogResult = true;
    }
}
