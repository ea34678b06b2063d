/*
 * Builds a group of toggle buttons that act like one choice: one button per key, plus a final
 * "original" button. Checking or clicking a button stores its key in outputQuality and leaves only
 * that button checked. The updating flag ignores the Checked and Unchecked events that come from
 * setting IsChecked in code.
 */
#nullable enable
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow
{
    private List<ToggleButton> CreateOutputQualityChoices(IEnumerable<string> keys)
    {
        bool updating = false;
        List<ToggleButton> choices = new();
        void Select(string key, ToggleButton chosen)
        {
            if (updating) return;
            updating = true;
            outputQuality = key;
            foreach (ToggleButton c in choices) c.IsChecked = c == chosen;
            updating = false;
        }
        foreach (string key in keys)
        {
            ToggleButton button = new();
            button.Checked += (_, _) => Select(key, button);
            button.Click += (_, _) => Select(key, button);
            // Unchecking the current choice selects it again, so one button always stays checked.
            button.Unchecked += (_, _) => { if (!updating && outputQuality == key) Select(key, button); };
            choices.Add(button);
        }
        ToggleButton original = new();
        original.Checked += (_, _) => Select("original", original);
        original.Click += (_, _) => Select("original", original);
        original.Unchecked += (_, _) => { if (!updating && outputQuality == "original") Select("original", original); };
        choices.Add(original);
        return choices;
    }
};
