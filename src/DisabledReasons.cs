/*
 * Builds the title-and-hint pairs that explain why a button or dialog control is disabled, as
 * DisabledReason values shown in a tooltip. Fixed causes are shared static instances created once
 * with the class. Causes that depend on a field caption or on the include/exclude mode are built
 * fresh on each call. The For... selectors take the caller's current state as booleans and return
 * either a reason or null, where null means no cause applies. No state is kept between calls, so
 * the selectors can be called in any order.
 */
using System;

namespace LoginToCalmeRel
{
    /// <summary>
    /// Every member is static. A selector that returns one of the readonly fields hands back the
    /// same instance on each call.
    /// </summary>
    internal static class DisabledReasons
    {
        /// <summary>
        /// The checks run from the broadest cause to the narrowest, and the first one that fails is
        /// returned. A selection with no PivotTable never reaches the CalmeRel or refresh checks,
        /// so the tooltip names the earliest step the user has to take.
        /// </summary>
        internal static DisabledReason ForFilterButton(
            bool hasPivotTable, bool isCalmeRel, bool pivotEnabled)
        {
            if (!hasPivotTable)
            {
                return FilterNoPivotTable;
            }
            if (!isCalmeRel)
            {
                return FilterNotCalmeRelPivotTable;
            }
            // Reached only for a CalmeRel PivotTable. For example, (true, true, false) yields
            // FilterRefreshRequired, while (true, true, true) falls through to null.
            if (!pivotEnabled)
            {
                return FilterRefreshRequired;
            }
            return null;
        }

        internal static DisabledReason ForEditMode(bool isEditingCell)
        {
            // Returns the shared EditingCell reason only while a cell is being edited, otherwise
            // null.
            return isEditingCell ? EditingCell : null;
        }

        internal static DisabledReason ExcludeFieldNotOnRowsOrColumns(string fieldCaption)
        {
            // The caption goes through Quote with a fallback, so a blank caption gives "move 'the
            // field' to Rows or Columns".
            return new DisabledReason(
                "Exclude works only on fields shown on Rows or Columns.",
                "Close this dialog, move " + Quote(fieldCaption, "the field") + " to Rows or Columns, then open Filter Data again.");
        }

        internal static DisabledReason ExcludeOnIncludeFilterOffRowsAndColumns(string fieldCaption)
        {
            // Returned by ForExcludeOnIncludeFilter when the field is not excludable. The hint
            // joins the moving step from ExcludeFieldNotOnRowsOrColumns with the remove-and-re-add
            // step from ExcludeOnIncludeFilter.
            return new DisabledReason(
                "Exclude works only on fields shown on Rows or Columns, and this filter includes values.",
                "Close this dialog and move " + Quote(fieldCaption, "the field") +
                " to Rows or Columns. Then open Filter Data again, remove this filter with ✕, and add it again as Exclude.");
        }

        /// <summary>
        /// Why the OK button is off when nothing has been entered. Mentions both ways of
        /// entering values so the tooltip stays true whichever mode the dialog is in.
        /// </summary>
        internal static DisabledReason OkNoValues(bool exclude)
        {
            // The exclude flag selects singular wording and a single-cell pick, matching
            // OkTooManyForExclude, which limits Exclude to one value per field.
            return new DisabledReason(
                exclude ? "No value entered." : "No values entered.",
                exclude
                    ? "Type a value, or pick a cell on the sheet."
                    : "Type or paste values, or pick a cell range on the sheet.");
        }

        /// <summary>
        /// Why the filter dialog's OK button is off.
        /// </summary>
        internal static DisabledReason ForFilterOk(
            bool hasField, bool isDormant, bool tooManyForExclude, bool hasSomethingToApply, bool exclude)
        {
            if (!hasField)
            {
                return OkNoField;
            }
            // Checked only once a field is chosen, so a dormant exclude is reported ahead of any
            // problem with the entered values.
            if (isDormant)
            {
                return OkDormantExclude;
            }
            if (tooManyForExclude)
            {
                return OkTooManyForExclude;
            }
            // The entered content matters only after every earlier check passes. For example,
            // hasField true, isDormant false, tooManyForExclude false, hasSomethingToApply false
            // and exclude true gives "No value entered."
            return hasSomethingToApply ? null : OkNoValues(exclude);
        }

        internal static DisabledReason ForExcludeOnIncludeFilter(bool fieldIsExcludable, string fieldCaption)
        {
            // An excludable field needs only the shared mode message. Otherwise a caption-specific
            // reason is built, so that branch returns a new instance each time.
            return fieldIsExcludable
                ? ExcludeOnIncludeFilter
                : ExcludeOnIncludeFilterOffRowsAndColumns(fieldCaption);
        }

        internal static DisabledReason ForNoFieldsLeft(bool exclude)
        {
            // The exclude wording points to Rows or Columns because only fields there can be
            // excluded.
            return exclude ? NoFieldsLeftToExclude : NoFieldsLeftToInclude;
        }

        private static string Quote(string text, string fallback)
        {
            // Blank or whitespace-only captions use the fallback; other captions are trimmed
            // first, so "  Region " becomes 'Region'.
            return "'" + (string.IsNullOrWhiteSpace(text) ? fallback : text.Trim()) + "'";
        }

        /// <summary>
        /// The shared reasons below are created once when the class is first used, and the
        /// selectors return them by reference.
        /// </summary>
        internal static readonly DisabledReason RefreshNoPivotTable =
            new DisabledReason("No PivotTable Selected!", "Please select a PivotTable to refresh.");
        internal static readonly DisabledReason FilterNoPivotTable =
            new DisabledReason("No PivotTable Selected!", "Please select a cell inside an CalmeRel PivotTable to filter.");
        internal static readonly DisabledReason FilterNotCalmeRelPivotTable =
            new DisabledReason("Not an CalmeRel PivotTable", "Filter Data works only on PivotTables connected to CalmeRel. Select a cell inside an CalmeRel PivotTable.");
        internal static readonly DisabledReason FilterRefreshRequired =
            new DisabledReason("Refresh required", "Click 'Refresh Selected' or 'Refresh All' to authenticate this PivotTable, then Filter Data will be available.");
        internal static readonly DisabledReason EditingCell =
            new DisabledReason("Finish editing the current cell first", "Press Enter to keep your change or Esc to discard it, then try again.");
        internal static readonly DisabledReason ImportInProgress =
            new DisabledReason("Import in progress", "Wait for the current connection file to finish importing, then try again.");

        internal static readonly DisabledReason ExcludeOnIncludeFilter =
            new DisabledReason("This filter includes values, and a filter's mode can't be changed.", "To exclude values instead, remove this filter with ✕ and add it again as Exclude.");
        internal static readonly DisabledReason IncludeOnExcludeFilter =
            new DisabledReason("This filter excludes values, and a filter's mode can't be changed.", "To include values instead, remove this filter with ✕ and add it again as Include.");
        internal static readonly DisabledReason NoFieldsLeftToInclude =
            new DisabledReason("Every field already has a filter.", "Select a filter above to edit it.");
        internal static readonly DisabledReason NoFieldsLeftToExclude =
            new DisabledReason("No field on Rows or Columns is left to exclude.", "Select a filter above to edit it, or close this dialog and add a field to Rows or Columns.");
        internal static readonly DisabledReason OkNoField =
            new DisabledReason("No field selected.", "Choose a field under Add New, or select a filter above.");
        internal static readonly DisabledReason OkDormantExclude =
            new DisabledReason("This exclude is inactive because its field isn't on Rows or Columns.", "Remove it with ✕, or close this dialog and move the field back to Rows or Columns.");
        internal static readonly DisabledReason OkTooManyForExclude =
            new DisabledReason("Exclude takes a single value per field.", "Enter one value, or switch to Include to filter on several.");

        /// <summary>
        /// An empty hint marks a reason that has only a title.
        /// </summary>
        internal static readonly DisabledReason NoScheduleToTurnOff =
            new DisabledReason("This workbook has no scheduled refresh to turn off.", string.Empty);
        internal static readonly DisabledReason NoTimesLeftOnDate =
            new DisabledReason("No times are left on this date.", "Pick a later date.");
        internal static readonly DisabledReason NoRefreshTimesAvailable =
            new DisabledReason("No refresh times are available.", string.Empty);

        /// <summary>
        /// These three cover the states of a catalog's model list: still loading, failed to load,
        /// or loaded but empty.
        /// </summary>
        internal static readonly DisabledReason ModelsLoading =
            new DisabledReason("Loading models for this catalog.", "Wait for the list to load.");
        internal static readonly DisabledReason ModelsFailedToLoad =
            new DisabledReason("Models couldn't be loaded for this catalog.", "Pick another catalog, or close this dialog and try again.");
        internal static readonly DisabledReason CatalogHasNoModels =
            new DisabledReason("This catalog has no models.", "Pick another catalog.");
    }
}
