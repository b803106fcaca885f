using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoginToCalmeRel.Services;
using Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Forms
{
    /// <summary>
    /// The Filter Data dialog for one CalmeRel PivotTable: its current filters as chips (a
    /// caption click selects the filter for editing, ✕ removes it), an "Add New" field picker,
    /// Include or Exclude, and the values to filter on, typed or picked from cells.
    ///
    /// It is shown modeless, so the user can select cells on the sheet and take them with
    /// "Pick cells". Every decision about filters is left to <see cref="PivotTableManager"/>;
    /// the dialog only gathers the input and shows why a control is off.
    /// </summary>
    public partial class FilterDataForm : Form
    {
        private readonly PivotTableManager _manager;
        private readonly Workbook _workbook;
        private readonly PivotTable _pivotTable;

        private readonly DisabledReasonToolTip _disabledTips
            = new DisabledReasonToolTip();

        private List<(string Display, string Value, string LevelUName)> _levels
            = new List<(string Display, string Value, string LevelUName)>();
        private HashSet<string> _notExcelFilterable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The pivot's filter state, read again after every change.
        private Dictionary<string, List<string>> _filterValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, bool> _excludeModes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _rawTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _sourceRanges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _onRowsOrColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _dormantExcludes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The level of the chip being edited, or null when adding a new filter.</summary>
        private string _selectedFilter;

        /// <summary>
        /// The address of the picked cells. It is kept only while the values box holds what was
        /// picked: typing over the values drops it.
        /// </summary>
        private string _sourceAddress;

        /// <summary>Set while the form itself changes a control, so its events don't re-enter.</summary>
        private bool _suppressEvents;

        public FilterDataForm(PivotTableManager manager, Workbook workbook, PivotTable pivotTable)
        {
            InitializeComponent();
            // Match the other dialogs, which use MessageBoxFont.
            Font = SystemFonts.MessageBoxFont;
            _manager = manager;
            _workbook = workbook;
            _pivotTable = pivotTable;
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!await LoadAsync())
                Close();
        }

        /// <summary>
        /// Loads the filterable levels (this may ask the user to sign in) and the pivot's filters.
        /// Returns false, after telling the user, when the levels can't be loaded.
        /// </summary>
        internal async Task<bool> LoadAsync()
        {
            try
            {
                var (rows, excluded) = await _manager.GetFilterableLevels(_workbook, _pivotTable);
                _levels = rows;
                _notExcelFilterable = excluded;
            }
            catch (Exception ex)
            {
                Logger.LogException("Filter Data: loading the filterable levels", ex);
                MessageBox.Show(ex.Message, "Filter Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            ReloadFilters();
            return true;
        }

        /// <summary>
        /// Reads the pivot's filters from the manager and rebuilds the chips, the field list and
        /// every control's state.
        /// </summary>
        private void ReloadFilters()
        {
            _filterValues = _manager.GetActiveFilterValues(_workbook, _pivotTable);
            _excludeModes = _manager.GetActiveFilterModes(_workbook, _pivotTable);
            _rawTexts = _manager.GetActiveFilterRawTexts(_workbook, _pivotTable);
            _sourceRanges = PivotTableManager.GetPivotFilterRanges(_workbook, _pivotTable);
            _onRowsOrColumns = _manager.GetLevelUNamesOnRowsOrColumns(_pivotTable);
            _dormantExcludes = _manager.GetIgnoredExcludeLevels(_workbook, _pivotTable);

            if (_selectedFilter != null && !_filterValues.ContainsKey(_selectedFilter))
                _selectedFilter = null;

            BuildChips();
            UpdateFieldList();
            UpdateState();
        }

        private void BuildChips()
        {
            foreach (Control old in flowChips.Controls.Cast<Control>().ToList())
                old.Dispose();

            foreach (var filter in _filterValues)
            {
                string level = filter.Key;
                bool exclude = IsExcludeFilter(level);
                var chip = new FilterChip
                {
                    Text = LevelCaption(level) + (exclude ? ": not " : ": ") + string.Join(", ", filter.Value),
                    Font = Font,
                    Height = FilterChip.HeightFor(Font),
                    BackColor = string.Equals(level, _selectedFilter, StringComparison.OrdinalIgnoreCase)
                        ? SystemColors.GradientInactiveCaption
                        : SystemColors.Control
                };
                chip.CaptionClicked += (s, e) => SelectFilter(level);
                chip.DeleteClicked += (s, e) => RemoveFilter(level);
                flowChips.Controls.Add(chip);
            }
        }

        private bool IsExcludeFilter(string level) =>
            _excludeModes.TryGetValue(level, out bool exclude) && exclude;

        /// <summary>The level's caption from the server's list, else the last bracket of its name.</summary>
        private string LevelCaption(string level)
        {
            foreach (var row in _levels)
            {
                if (string.Equals(row.LevelUName, level, StringComparison.OrdinalIgnoreCase))
                    return row.Value;
            }
            return PivotTableManager.ResolveLevelDisplayLabel(null, level);
        }

        /// <summary>
        /// Lists the levels that can get a new filter: Excel-filterable, not filtered yet and,
        /// for Exclude, on Rows or Columns. The field picked before stays picked if still listed.
        /// </summary>
        private void UpdateFieldList()
        {
            bool exclude = radioExclude.Checked;
            string picked = (cboField.SelectedItem as FieldItem)?.Level;

            _suppressEvents = true;
            try
            {
                cboField.Items.Clear();
                foreach (var row in _levels)
                {
                    if (_notExcelFilterable.Contains(row.LevelUName) || _filterValues.ContainsKey(row.LevelUName))
                        continue;
                    if (exclude && !_onRowsOrColumns.Contains(row.LevelUName))
                        continue;
                    int index = cboField.Items.Add(new FieldItem(row.Display, row.Value, row.LevelUName));
                    if (string.Equals(row.LevelUName, picked, StringComparison.OrdinalIgnoreCase))
                        cboField.SelectedIndex = index;
                }
            }
            finally
            {
                _suppressEvents = false;
            }

            _disabledTips.SetDisabled(
                cboField, cboField.Items.Count > 0 ? null : DisabledReasons.ForNoFieldsLeft(exclude));
        }

        /// <summary>The level the OK button would filter: the chip being edited, else the picked field.</summary>
        private string CurrentLevel =>
            _selectedFilter ?? (cboField.SelectedItem as FieldItem)?.Level;

        /// <summary>The values box split into lines and cleaned as ApplyValueFilter cleans them.</summary>
        private List<string> CurrentValues =>
            PivotTableManager.CleanFilterValues(txtValues.Text.Split(new[] { '\r', '\n', '\t' }));

        /// <summary>
        /// Sets the mode buttons, the cue and OK from the current choice. A filter's mode can't
        /// change, and only a field on Rows or Columns can be excluded.
        /// </summary>
        private void UpdateState()
        {
            string level = CurrentLevel;
            bool exclude = radioExclude.Checked;

            if (_selectedFilter != null)
            {
                bool filterExcludes = IsExcludeFilter(_selectedFilter);
                _disabledTips.SetDisabled(radioInclude,
                    filterExcludes ? DisabledReasons.IncludeOnExcludeFilter : null);
                _disabledTips.SetDisabled(radioExclude, filterExcludes
                    ? null
                    : DisabledReasons.ForExcludeOnIncludeFilter(
                        _onRowsOrColumns.Contains(_selectedFilter), LevelCaption(_selectedFilter)));
            }
            else
            {
                _disabledTips.SetDisabled(radioInclude, null);
                _disabledTips.SetDisabled(radioExclude, level == null || _onRowsOrColumns.Contains(level)
                    ? null
                    : DisabledReasons.ExcludeFieldNotOnRowsOrColumns(LevelCaption(level)));
            }

            txtValues.CueText = exclude ? "Type a value" : "Type or paste values, one per line";
            lblSource.Text = _sourceAddress == null ? string.Empty : "From " + _sourceAddress;

            var values = CurrentValues;
            _disabledTips.SetDisabled(buttonOk, DisabledReasons.ForFilterOk(
                hasField: level != null,
                isDormant: _selectedFilter != null && _dormantExcludes.Contains(_selectedFilter),
                tooManyForExclude: exclude && values.Count > 1,
                hasSomethingToApply: values.Count > 0,
                exclude: exclude));
        }

        /// <summary>
        /// A chip's caption was clicked: that filter is edited, in its own mode, with its values
        /// as they were typed (or as the pivot shows them) and the cells they came from.
        /// </summary>
        internal void SelectFilter(string level)
        {
            _selectedFilter = level;
            _suppressEvents = true;
            try
            {
                cboField.SelectedIndex = -1;
                (IsExcludeFilter(level) ? radioExclude : radioInclude).Checked = true;
                txtValues.Text = _rawTexts.TryGetValue(level, out string raw)
                    ? raw
                    : string.Join(Environment.NewLine, _filterValues[level]);
                _sourceRanges.TryGetValue(level, out _sourceAddress);
            }
            finally
            {
                _suppressEvents = false;
            }
            BuildChips();
            UpdateFieldList();
            UpdateState();
        }

        /// <summary>The ✕ on a chip: removes that filter from the pivot and reads the filters again.</summary>
        internal void RemoveFilter(string level)
        {
            try
            {
                _manager.RemoveValueFilter(_workbook, _pivotTable, level);
            }
            catch (Exception ex)
            {
                Logger.LogException("Filter Data: removing the filter on " + level, ex);
                MessageBox.Show(ex.Message, "Filter Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            if (string.Equals(level, _selectedFilter, StringComparison.OrdinalIgnoreCase))
                ClearValues();
            ReloadFilters();
        }

        private void ClearValues()
        {
            _selectedFilter = null;
            _suppressEvents = true;
            try { txtValues.Text = string.Empty; }
            finally { _suppressEvents = false; }
            _sourceAddress = null;
        }

        private void cboField_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressEvents) return;
            // Picking a field under Add New starts a new filter.
            if (_selectedFilter != null)
            {
                ClearValues();
                BuildChips();
            }
            UpdateState();
        }

        private void radioExclude_CheckedChanged(object sender, EventArgs e)
        {
            if (_suppressEvents) return;
            UpdateFieldList();
            UpdateState();
        }

        private void txtValues_TextChanged(object sender, EventArgs e)
        {
            if (_suppressEvents) return;
            _sourceAddress = null;
            UpdateState();
        }

        /// <summary>
        /// Takes the cells selected on the sheet: their values fill the values box and their
        /// address goes with the filter as its source range.
        /// </summary>
        internal void PickCells()
        {
            var range = _workbook.Application.Selection as Range;
            if (range == null) return;

            var values = new List<string>();
            object value = range.Value2;
            if (value is object[,] cells)
            {
                for (int row = cells.GetLowerBound(0); row <= cells.GetUpperBound(0); row++)
                    for (int col = cells.GetLowerBound(1); col <= cells.GetUpperBound(1); col++)
                        if (cells[row, col] != null) values.Add(Convert.ToString(cells[row, col], CultureInfo.CurrentCulture));
            }
            else if (value != null)
            {
                values.Add(Convert.ToString(value, CultureInfo.CurrentCulture));
            }

            _suppressEvents = true;
            try { txtValues.Text = string.Join(Environment.NewLine, values); }
            finally { _suppressEvents = false; }
            _sourceAddress = range.Worksheet.Name + "!" + range.Address;
            UpdateState();
        }

        private void buttonPick_Click(object sender, EventArgs e)
        {
            PickCells();
        }

        /// <summary>
        /// Applies the filter through the manager, which tells the user itself about values that
        /// matched nothing. Returns false, after showing why, when it failed.
        /// </summary>
        internal async Task<bool> ApplyAsync()
        {
            try
            {
                await _manager.ApplyValueFilter(_workbook, _pivotTable, CurrentLevel, CurrentValues,
                    _sourceAddress, radioExclude.Checked, txtValues.Text);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("Filter Data: applying the filter on " + CurrentLevel, ex);
                MessageBox.Show(ex.Message, "Filter Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private async void buttonOk_Click(object sender, EventArgs e)
        {
            // The form is off while the filter is applied, so OK can't be clicked twice.
            Enabled = false;
            bool applied = await ApplyAsync();
            if (IsDisposed) return;
            Enabled = true;
            if (applied)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Shown modeless, so the Cancel button's DialogResult alone doesn't close the form.
            Close();
        }

        /// <summary>
        /// A field under Add New. A level of a multi-level hierarchy shows the hierarchy and the
        /// level, e.g. "Geography - City".
        /// </summary>
        private sealed class FieldItem
        {
            public string Level { get; }
            private readonly string _label;

            public FieldItem(string display, string value, string level)
            {
                Level = level;
                _label = string.IsNullOrEmpty(display) || string.Equals(display, value, StringComparison.OrdinalIgnoreCase)
                    ? value
                    : display + " - " + value;
            }

            public override string ToString() => _label;
        }
    }
}
