/*
 * Drops environment variables whose names differ only in case, keeping the first in ordinal order;
 * given PATH and Path, PATH stays.
 */
namespace BraraTia.SoundFoundation.Utilities;

public static class EnvironmentUtility
{
    public static void RemoveMultipleEnvironmentVariables()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in Environment.GetEnvironmentVariables().Keys.Cast<string>().Order(StringComparer.Ordinal))
        {
            if (!names.Add(name))
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }
}
