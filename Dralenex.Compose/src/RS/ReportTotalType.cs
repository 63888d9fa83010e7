namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Int-backed: Positive is 0, Negative 1, Zero 2. Excluded (a data set with ExcludeFromTotal)
    /// is Zero, so it adds nothing to a combined total.
    /// </summary>
    public enum ReportTotalType : int
    {
        Positive,
        Negative,
        Zero,
        Excluded = Zero
    }
}
