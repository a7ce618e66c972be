using System;
using System.Linq;

namespace InstrumentStudio.Core;

/// <summary>
/// What stays out of a shipped package: any hidden entry (a path segment starting with a dot),
/// and anything in a reference folder under a resources folder.
/// </summary>
public static class PackExclusions
{
    public const string ReferenceFolder = "_reference";

    public static bool IsExcluded(string relativePath)
    {
        string[] parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p.StartsWith('.')))
        {
            return true;
        }

        for (int i = 0; i < parts.Length; i++)
        {
            if (!parts[i].Equals("resources", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (int j = i + 1; j < parts.Length; j++)
            {
                if (parts[j].Equals(ReferenceFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
