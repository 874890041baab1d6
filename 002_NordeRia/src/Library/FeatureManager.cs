/*
 * Keeps a process-wide, thread-safe record of disabled feature names. A name counts as disabled
 * only while it is stored with true, and Enable removes the entry.
 */
namespace NordeRia.Library;

public static class FeatureManager
{
    public static bool IsDisabled(string featureName)
    {
        return Disabled.TryGetValue(featureName, out var isDisabled) && isDisabled;
    }

    public static void Disable(string featureName)
    {
        Disabled[featureName] = true;
    }

    public static void Enable(string featureName)
    {
        Disabled.TryRemove(featureName, out _);
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Disabled = new();
}
