namespace ResultProcessingToolData
{
    /// <summary>
    /// Enumeration which represents the internal state of the record received or not by each record set.
    /// </summary>
    internal enum RecordState
    {
        /// <summary>
        /// Zero is the default value, so unset fields and new arrays start as NotReceived.
        /// </summary>
        NotReceived = 0,
        Received = 1,
        Expected = 2
    }

    /// <summary>
    /// Enumeration which represents how the handling of restart will be performed.
    /// </summary>
    internal enum RestartHandling
    {
        /// <summary>
        /// Zero, so an unset RestartHandling means Immediate.
        /// </summary>
        Immediate = 0,
        Defer = 1,
        Assert = 2
    }
}
