namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Manages PivotTable operations in Excel workbooks
    /// </summary>
    public partial class PivotTableManager
    {
        /// <summary>
        /// Outcome of checking the current sign-in session before a refresh: usable as is, needs a
        /// fresh sign-in, or refused outright.
        /// </summary>
        internal enum SessionCheck { Accepted, SignInRequired, NotPermitted }

        internal enum FilterResolutionStatus { Ok, NoMatches, AllExcluded }
    }
}
