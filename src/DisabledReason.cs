namespace LoginToCalmeRel
{
    /// <summary>
    /// Why a control is disabled: what blocks it and, optionally, a hint on what to do.
    /// </summary>
    internal sealed class DisabledReason
    {
        private readonly string _message;
        private readonly string _hint;

        internal DisabledReason(string message, string hint)
        {
            _message = message;
            _hint = hint;
        }

        /// <summary>
        /// Message and hint on one line, for a notice label; just the message when the hint is
        /// empty.
        /// </summary>
        internal string AsSentence => string.IsNullOrEmpty(_hint) ? _message : _message + " " + _hint;

        /// <summary>
        /// The tooltip text: the message, then the hint as its own paragraph.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(_hint) ? _message : _message + "\n" + _hint;
    }
}
