namespace LoginToCalmeRel.Services
{
    // Overall outcome of one scheduled refresh window.
    public enum ScheduledRefreshOutcome
    {
        /// <summary>
        /// One value sums up a whole refresh window, not a single item.
        /// </summary>
        Success,
        AuthFailed,
        NetworkFailed,
        ExcelBusy,
        MissedWindow,
        Error,
        NothingToRefresh
    }
}
