using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LoginToCalmeRel.Presenters;

namespace LoginToCalmeRel.Forms
{
    /// <summary>
    /// Dialog for scheduling and managing a pending data refresh:
    /// sets the scheduled time, keeps this PC awake until the refresh
    /// runs, or turns the schedule off.
    ///
    /// All date and time decisions — what is selectable, how a
    /// default is filled, what the notice says — live in
    /// <see cref="ScheduleRefreshPresenter"/>. This form only renders
    /// those answers and reports the composed selection back.
    /// </summary>
    public partial class ScheduleRefreshForm : Form
    {
        public DateTime? ScheduledAt { get; private set; }
        public bool RepeatDaily { get; private set; }
        public bool KeepAwake { get; private set; }

        private readonly ScheduleRefreshPresenter _presenter;

        /// <summary>
        /// Set while the form itself is changing a control's value, so
        /// the resulting ValueChanged events don't re-enter the logic.
        /// </summary>
        private bool _suppressEvents;

        private readonly DisabledReasonToolTip _disabledTips
            = new DisabledReasonToolTip();

        public ScheduleRefreshForm(
            DateTime? existing,
            bool repeatDaily,
            bool keepAwake)
        {
            InitializeComponent();
            // Match the other dialogs, which use MessageBoxFont.
            Font = SystemFonts.MessageBoxFont;
            _presenter = new ScheduleRefreshPresenter(
                existing, repeatDaily, keepAwake);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            _disabledTips.SetDisabled(
                buttonTurnOff,
                _presenter.HadExistingSchedule
                    ? null
                    : DisabledReasons.NoScheduleToTurnOff);

            // The boxes are checked before their CheckedChanged handlers are attached, so this
            // doesn't update the notice against half-filled time boxes.
            chkRepeatDaily.Checked = _presenter.RepeatDaily;
            chkKeepAwake.Checked = _presenter.KeepAwake;

            // With no times available, return before the date range is set and before any handler
            // is wired, so the disabled controls stay empty and UpdateNotice never runs.
            if (_presenter.NothingAvailable)
            {
                ShowUnavailable(DisabledReasons.NoRefreshTimesAvailable);
                return;
            }

            // Set the range before assigning Value: DateTimePicker throws if Value falls outside
            // MinDate..MaxDate.
            dtpDate.MinDate = _presenter.MinDate;
            dtpDate.MaxDate = _presenter.MaxDate;

            var selection = _presenter.SeedSelection();
            _suppressEvents = true;
            try
            {
                dtpDate.Value = selection.Date;
                // Hours must be filled before minutes, because the minute list is built for
                // SelectedHour.
                PopulateHours(selection.Date, selection.Hour);
                // Uses the hour the box actually landed on, not selection.Hour, so the minutes
                // match what is shown if IndexToSelect chose a different hour.
                PopulateMinutes(selection.Date, SelectedHour, selection.Minute);
            }
            finally
            {
                _suppressEvents = false;
            }

            // Handlers are wired only after seeding, so the initial fill raises no change logic.
            dtpDate.ValueChanged += DateOrHourChanged;
            cboHour.SelectedIndexChanged += DateOrHourChanged;
            cboMinute.SelectedIndexChanged += (_, __) => { if (!_suppressEvents) UpdateNotice(); };
            chkRepeatDaily.CheckedChanged += (_, __) => UpdateNotice();

            UpdateNotice();
        }

        private void DateOrHourChanged(object sender, EventArgs e)
        {
            // Filling a box sets SelectedIndex, which raises SelectedIndexChanged again; without
            // this guard every rebuild would re-enter.
            if (_suppressEvents) return;

            _suppressEvents = true;
            try
            {
                // .Date drops any time of day the picker carries; only the hour and minute boxes
                // supply the time.
                var date = dtpDate.Value.Date;

                // Hour choices depend only on the date and are rebuilt
                // only when the date changes: an hour change must leave
                // the hours alone.
                if (ReferenceEquals(sender, dtpDate))
                    PopulateHours(date, preferredHour: SelectedHour);

                // Minutes depend on both date and hour.
                PopulateMinutes(date, SelectedHour, SelectedMinute);
            }
            finally
            {
                _suppressEvents = false;
            }
            // Runs after the flag is cleared, so each user change refreshes the notice exactly
            // once.
            UpdateNotice();
        }

        private void PopulateHours(DateTime date, int preferredHour)
        {
            var hours = _presenter.SelectableHours(date);

            cboHour.Items.Clear();
            foreach (var hour in hours)
                cboHour.Items.Add(new HourItem(hour));

            int index = ScheduleRefreshPresenter.IndexToSelect(hours, preferredHour);
            // An empty list leaves the box disabled with no selection, which makes
            // ComposeSelection return null.
            _disabledTips.SetDisabled(
                cboHour, index >= 0 ? null : DisabledReasons.NoTimesLeftOnDate);
            if (index >= 0)
                cboHour.SelectedIndex = index;
        }

        private void PopulateMinutes(DateTime date, int hour, int preferredMinute)
        {
            var minutes = _presenter.SelectableMinutesFor(date, hour);

            cboMinute.Items.Clear();
            foreach (var minute in minutes)
                cboMinute.Items.Add(new MinuteItem(minute));

            int index = ScheduleRefreshPresenter.IndexToSelect(minutes, preferredMinute);
            _disabledTips.SetDisabled(
                cboMinute, index >= 0 ? null : DisabledReasons.NoTimesLeftOnDate);
            if (index >= 0)
                cboMinute.SelectedIndex = index;
        }

        /// <summary>
        /// 0 only matters when nothing is selected, and ComposeSelection rejects that case anyway.
        /// </summary>
        private int SelectedHour =>
            (cboHour.SelectedItem as HourItem)?.Value ?? 0;

        private int SelectedMinute =>
            (cboMinute.SelectedItem as MinuteItem)?.Value
            ?? ScheduleRefreshPresenter.SelectableMinutes[0];

        /// <summary>
        /// The date plus the combo boxes' hour and minute, or null when
        /// the boxes don't hold a complete selection (empty, or disabled
        /// because nothing remains). Only composed: deciding what a
        /// selection means is the presenter's job.
        /// </summary>
        private DateTime? ComposeSelection()
        {
            if (!cboHour.Enabled || !cboMinute.Enabled)
                return null;
            if (cboHour.SelectedItem == null || cboMinute.SelectedItem == null)
                return null;

            return dtpDate.Value.Date
                .AddHours(SelectedHour)
                .AddMinutes(SelectedMinute);
        }

        private void UpdateNotice()
        {
            // The notice can depend on repeating, so the checkbox is pushed into the presenter
            // before asking for the text.
            _presenter.RepeatDaily = chkRepeatDaily.Checked;
            var notice = _presenter.DescribeSelection(ComposeSelection());
            // OK is disabled exactly while the presenter gives a reason; a null reason enables it.
            _disabledTips.SetDisabled(buttonOk, notice.Reason);
            lblNotice.Text = notice.Text;
        }

        private void ShowUnavailable(DisabledReason reason)
        {
            lblNotice.Text = reason.AsSentence;
            // Turn off and Cancel are left out, so the dialog can still be closed or an existing
            // schedule removed.
            foreach (var control in new Control[]
                { dtpDate, cboHour, cboMinute, chkRepeatDaily, chkKeepAwake, buttonOk })
            {
                _disabledTips.SetDisabled(control, reason);
            }
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            var scheduled = ComposeSelection();

            if (!_presenter.IsStillValid(scheduled))
            {
                // The list is evaluated when set and the time marches on,
                // so a selection can go stale while the dialog is open.
                MessageBox.Show(
                    "That time has already passed. Please choose a later time.",
                    "Schedule Refresh",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                _suppressEvents = true;
                try
                {
                    var next = _presenter.NextSlotAfterNow();
                    // With no later slot the controls are left as they are, and the notice reports
                    // on the stale selection.
                    if (next.HasValue)
                    {
                        // The suggested date is applied only inside the picker's range, since an
                        // out-of-range Value throws. Otherwise hours and minutes are rebuilt for
                        // the date it keeps.
                        if (next.Value.Date >= dtpDate.MinDate &&
                            next.Value.Date <= dtpDate.MaxDate)
                        {
                            dtpDate.Value = next.Value.Date;
                        }
                        PopulateHours(dtpDate.Value.Date, next.Value.Hour);
                        PopulateMinutes(
                            dtpDate.Value.Date, SelectedHour, next.Value.Minute);
                    }
                }
                finally
                {
                    _suppressEvents = false;
                }
                UpdateNotice();
                return;
            }

            ScheduledAt = scheduled;
            RepeatDaily = chkRepeatDaily.Checked;
            KeepAwake = chkKeepAwake.Checked;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonTurnOff_Click(object sender, EventArgs e)
        {
            // Turning off also closes with OK. The caller tells it from a new schedule by
            // ScheduledAt being null.
            ScheduledAt = null;
            RepeatDaily = false;
            KeepAwake = false;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A display item for the hour box, labelled in the current
        /// culture's 12- or 24-hour form.
        /// </summary>
        private sealed class HourItem
        {
            public int Value { get; }
            private readonly string _label;

            public HourItem(int value)
            {
                Value = value;

                // A short time pattern with 'H' means a 24-hour clock.
                bool twentyFourHour = CultureInfo.CurrentCulture
                    .DateTimeFormat.ShortTimePattern.IndexOf('H') >= 0;
                // For hour 14 this gives "14" on a 24-hour clock, or "2 PM" under a 12-hour
                // English culture.
                _label = twentyFourHour
                    ? value.ToString("00", CultureInfo.CurrentCulture)
                    : DateTime.Today.AddHours(value)
                        .ToString("h tt", CultureInfo.CurrentCulture);
            }

            public override string ToString() => _label;
        }

        /// <summary>
        /// A display item for the minute box, shown zero-padded.
        /// </summary>
        private sealed class MinuteItem
        {
            public int Value { get; }

            public MinuteItem(int value)
            {
                Value = value;
            }

            public override string ToString() =>
                Value.ToString("00", CultureInfo.CurrentCulture);
        }
    }
}
