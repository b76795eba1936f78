/*
 * Reads and edits the global tagging key shortcuts. Each action takes a fresh settings snapshot,
 * changes the list in memory and writes the whole list back through a disposable updater that must
 * be committed. Saving replaces the shortcut with the same key or appends a new one, and deleting
 * removes the one with the given key.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

[Route("ui-api/personal/tagKeyShortcuts")]
public class TagKeyShortcutsController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;

    public TagKeyShortcutsController(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet]
    [Route("get")]
    public TagKeyShortcut[] Get() =>
        _globalAppSettings
            .GetSnapshot().GetTaggingKeyShortcuts()
            .Select(TagShortcut.ToTagKeyShortcut)
            .ToArray();

    [Authorize]
    [HttpPost]
    [Route("save")]
    public async Task<TagKeyShortcut> SaveTagKeyShortcut([FromBody] TagKeyShortcut tagKeyShortcut)
    {
        // An invalid shortcut returns null without reading or changing the stored settings.
        if (!tagKeyShortcut.IsValid())
        {
            return null;
        }

        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts()
            .Select(TagShortcut.ToTagKeyShortcut)
            .ToArray();
        // The key is the identity: a match keeps its position in the list, so saving 'a' again
        // overwrites the old 'a' entry in place instead of adding a second one.
        var tagKeyShortcutToReplace = existingTagKeyShortcuts.FirstOrDefault(a => a.Key == tagKeyShortcut.Key);

        if (tagKeyShortcutToReplace != null)
        {
            existingTagKeyShortcuts[Array.IndexOf(existingTagKeyShortcuts, tagKeyShortcutToReplace)] = tagKeyShortcut;
        }
        else
        {
            var updatedTagKeyShortcuts = existingTagKeyShortcuts.ToList();
            updatedTagKeyShortcuts.Add(tagKeyShortcut);
            existingTagKeyShortcuts = updatedTagKeyShortcuts.ToArray();
        }


        // The full list, converted back to settings form, replaces the stored one; nothing is
        // saved until CommitAsync runs inside the using block.
        using (var updater = await _globalAppSettings.GetUpdaterAsync())
        {
            updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts
                .Select(TagShortcut.FromTagKeyShortcut).ToArray());

            await updater.CommitAsync();
        }

        return tagKeyShortcut;
    }

    [Authorize]
    [HttpPost]
    [Route("delete")]
    public async Task<bool> DeleteTagShortcut(char key)
    {
        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts();
        // Works on the stored shortcut objects directly, so no conversion is needed when the
        // shorter list is written back.
        var tagKeyShortcutToDelete = existingTagKeyShortcuts.FirstOrDefault(a => a.Key == key);

        if (tagKeyShortcutToDelete != null)
        {
            var updatedTagKeyShortcuts = existingTagKeyShortcuts.ToList();
            updatedTagKeyShortcuts.Remove(tagKeyShortcutToDelete);
            existingTagKeyShortcuts = updatedTagKeyShortcuts.ToArray();

            using (var updater = await _globalAppSettings.GetUpdaterAsync())
            {
                updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts);
                await updater.CommitAsync();
            }

            return true;
        }

        // False means no shortcut had that key and the settings were left unchanged.
        return false;
    }
}
