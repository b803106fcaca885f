namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Overall outcome of one scheduled refresh window. One value sums up a whole refresh window,
    /// not a single item.
    /// </summary>
    public enum ScheduledRefreshOutcome
    {
        Success,
        AuthFailed,
        NetworkFailed,
        ExcelBusy,
        MissedWindow,
        Error,
        NothingToRefresh
    }
}
