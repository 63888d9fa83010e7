namespace Dralenex.Compose.RS
{
    /// <summary>
    /// Int-backed: Positive is 0, Negative 1, Zero 2.
    /// </summary>
    public enum ReportTotalType : int
    {
        Positive,
        Negative,
        Zero
    }
}
