/*
 * Keeps the action verb list as a comma-separated ActionVerbs setting and mirrors it into an
 * observable collection of CaptureActionVerb items. Add, remove and reset edit the string through
 * AppSettings with isRam set, then call PopulateActionVerbs to rebuild the collection, so the
 * collection follows the setting.
 */
using System.Collections.ObjectModel;
using System.Linq;
using NordeRia.Controls;

namespace NordeRia.Library;

public static class GlobalActionVerbs
{
    public static void PopulateActionVerbs()
    {
        // Clearing first makes this a full rebuild; an empty or missing setting leaves the
        // collection empty.
        ActionVerbs.Clear();

        string actionVerbsString = AppSettings.GetSetting("ActionVerbs");

        if (!string.IsNullOrEmpty(actionVerbsString))
        {
            // StringSplitOptions.None keeps empty pieces, so "a,,b" yields an entry with an empty
            // verb.
            var verbs = actionVerbsString.Split(new[] { "," }, System.StringSplitOptions.None);

            foreach (var verb in verbs)
            {
                ActionVerbs.Add(new CaptureActionVerb { ActionVerb = verb });
            }
        }
    }
    public static void AddActionVerbs(string newValue)
    {
        string actionVerbsString = AppSettings.GetSetting("ActionVerbs");

        if (!string.IsNullOrEmpty(actionVerbsString))
        {
            // New verbs are lowercased and appended with no duplicate check, e.g. "click,type"
            // plus "Scroll" becomes "click,type,scroll".
            string updatedString = actionVerbsString + "," + newValue.ToLower();
            AppSettings.SetSetting("ActionVerbs", updatedString, isRam: true);
        }
        else
        {
            AppSettings.SetSetting("ActionVerbs", newValue.ToLower(), isRam: true);
        }
        PopulateActionVerbs();
    }
    public static void RemoveActionVerbs(string actionverbToRemove)
    {
        string actionVerbsString = AppSettings.GetSetting("ActionVerbs");

        var actionVerbs = actionVerbsString.Split(',');

        // Matching is exact and case-sensitive; every copy of the verb is dropped, and the setting
        // is left untouched when none matches.
        if (actionVerbs.Contains(actionverbToRemove))
        {
            actionVerbsString = string.Join(",", actionVerbs.Where(av => av != actionverbToRemove));
            AppSettings.SetSetting("ActionVerbs", actionVerbsString, isRam: true);
        }
        PopulateActionVerbs();
    }
    public static void ResetAllActionVerbs()
    {
        var defaultActionVerbs = "press,type,verify,store,scroll,continue,click,execute,report,navigate".Split(',');
        foreach (var actionVerb in defaultActionVerbs)
        {
            // Only defaults missing from the collection, compared ignoring case, are appended; the
            // check reads ActionVerbs, not the stored string.
            if (!ActionVerbs.Any(av => av.ActionVerb.ToLower().Equals(actionVerb.ToLower(), System.StringComparison.OrdinalIgnoreCase)))
            {
                string actionVerbsString = AppSettings.GetSetting("ActionVerbs");
                if (!string.IsNullOrEmpty(actionVerbsString))
                {
                    string updatedString = actionVerbsString + "," + actionVerb.ToLower();
                    AppSettings.SetSetting("ActionVerbs", updatedString, isRam: true);
                }
                else
                {
                    AppSettings.SetSetting("ActionVerbs", actionVerb.ToLower(), isRam: true);
                }
            }
        }
        PopulateActionVerbs();
    }
    public static ObservableCollection<CaptureActionVerb> ActionVerbs { get; set; } = new();
}
