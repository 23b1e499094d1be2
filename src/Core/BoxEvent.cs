namespace SimpleBlackBox.Core
{
    /// <summary>
    /// One timestamped line of the recorder's event log. A struct, so a LastOrDefault that finds
    /// nothing gives a Text of null.
    /// </summary>
    internal struct BoxEvent
    {
        internal float T;            // Time.realtimeSinceStartup, the clock the samples use
        internal string Text;
    }
}
