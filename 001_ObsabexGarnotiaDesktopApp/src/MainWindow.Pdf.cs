/*
 * Provides two button and notice helpers. BindStatusNotice mirrors the status TextBlock into an
 * InfoBar and hides a fixed set of confirmation messages; it subscribes on Loaded and unsubscribes
 * on Unloaded. KeepButtonStyle snapshots a button's resource dictionary and chosen local values
 * and returns an action that puts them back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    // The notice repeats only status text that is not a routine confirmation.
    void BindStatusNotice(InfoBar notice)
    {
        // This holds the callback token and is null whenever no callback is registered.
        long? subscription = null;

        void Refresh()
        {
            // Empty text, the exact "PDF hasil tersimpan." and the listed prefixes all count as
            // routine and hide the notice.
            bool hidden = string.IsNullOrEmpty(status.Text)
                || status.Text.StartsWith("PDF ditambahkan.", StringComparison.Ordinal)
                || status.Text.StartsWith("Halaman kosong A4 ditambahkan.", StringComparison.Ordinal)
                || status.Text == "PDF hasil tersimpan."
                || status.Text.StartsWith("Siap digabungkan.", StringComparison.Ordinal)
                || status.Text.StartsWith("Tambahkan satu PDF lagi", StringComparison.Ordinal);
            notice.Message = hidden ? "" : status.Text;
            notice.IsOpen = !hidden;
            // Collapsing as well as closing keeps a hidden notice from taking layout space.
            notice.Visibility = hidden ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        }

        void Attach()
        {
            // ??= registers at most once, even if Loaded fires repeatedly while the callback is
            // still attached.
            subscription ??= status.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => Refresh());
            Refresh();
        }

        notice.Loaded += (_, _) => Attach();
        notice.Unloaded += (_, _) =>
        {
            if (subscription is long token)
                status.UnregisterPropertyChangedCallback(TextBlock.TextProperty, token);
            subscription = null;
        };
    }

    Action KeepButtonStyle(Button button, params DependencyProperty[] properties)
    {
        ResourceDictionary resources = button.Resources;
        // ReadLocalValue yields UnsetValue for properties with no local value, and the restore
        // clears those instead of setting them, so styles apply again.
        object[] previous = properties.Select(button.ReadLocalValue).ToArray();
        return () =>
        {
            // This reassigns the same dictionary object, so changes made inside that dictionary
            // since the capture are kept.
            button.Resources = resources;
            for (int i = 0; i < properties.Length; i++)
            {
                if (previous[i] == DependencyProperty.UnsetValue)
                    button.ClearValue(properties[i]);
                else
                    button.SetValue(properties[i], previous[i]);
            }
        };
    }
}
