using System;
using MelonLoader;

namespace BrigadeModMenu;

public static class ModMenuCompat
{
    // Adds a preference entry, labelled by its display name unless a label is given.
    public static Page Entry(this Page page, MelonPreferences_Entry entry, Func<string> label = null)
    {
        // A missing entry is skipped and the page returned so chained calls keep working.
        if (entry == null) return page;
        return page.Entry(entry.Raw, label ?? (() => entry.DisplayName));
    }

    // Hides the category's own listing and adds each of its visible entries to the page.
    public static Page Category(this Page page, MelonPreferences_Category category)
    {
        if (category == null) return page;
        // Hidden so the same entries are not also listed under their own category.
        Menu.HideCategory(category.Identifier);
        foreach (var e in category.Entries)
        {
            // Hidden entries stay off the page.
            if (e != null && !e.IsHidden)
                page.Entry(e.Raw, () => e.DisplayName);
        }
        return page;
    }
}
