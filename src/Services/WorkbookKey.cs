/*
 * Derives the string key that a workbook's cached state is filed under. It tries, in turn, a
 * session-scoped unsaved key, FullName, Name and finally an identity hash, swallowing COM errors
 * at each step.
 */
using System;
using System.Runtime.CompilerServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Services
{
    internal static class WorkbookKey
    {
        internal const string UnsavedPrefix = "unsaved:";
        internal static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 8);

        internal static string For(Excel.Workbook wb)
        {
            if (wb == null) return null;
            try
            {
                // A workbook with no path yet gets 'unsaved:', then this process's
                // eight-hex-character SessionId and ':', then its name.
                if (string.IsNullOrEmpty(wb.Path) && !string.IsNullOrEmpty(wb.Name))
                    return UnsavedPrefix + SessionId + ":" + wb.Name;
            }
            catch { }
            try { if (!string.IsNullOrEmpty(wb.FullName)) return wb.FullName; } catch { }
            try { if (!string.IsNullOrEmpty(wb.Name)) return wb.Name; } catch { }
            Logger.LogWarning("Workbook Name and FullName unavailable, falling back to hash code for workbook key.");
            return $"workbook_hash_{RuntimeHelpers.GetHashCode(wb)}";
        }
    }
}
