using System.Linq;

namespace ResultProcessingToolData
{
    /// <summary>
    /// Enumeration that represents the type of deserialization progress being returned from the
    /// deserialization progress callback.
    /// </summary>
    public enum DeserializationProgressType
    {
        /// <summary>
        /// Placeholder for no particular method.
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates a status message.
        /// </summary>
        ProgressText = 1,

        /// <summary>
        /// Indicates deserialization progress percentage, in which the denominator is not known explicitly and the progress can
        /// be calculated as a value from 0 to 100.
        /// </summary>
        ProgressPercent = 2,

        /// <summary>
        /// Indicates the beginning of results deserialization - part of deserialization process status messages.
        /// </summary>
        Begin = 3,

        /// <summary>
        /// Indicates the beginning of a batch - part of deserialization process status messages.
        /// </summary>
        PreBatch = 4,

        /// <summary>
        /// Indicates the beginning of a batch UUT - part of the deserialization process status messages.
        /// </summary>
        PreUUT = 5,

        /// <summary>
        /// Indicates the deserialization of the OTF Results section of a batch UUT - part of the deserialization process
        /// status messages.
        /// </summary>
        OTFResults = 6,

        /// <summary>
        /// Indicates the end of a batch UUT - part of the deserialization process status messages.
        /// </summary>
        PostUUT = 7,

        /// <summary>
        /// Indicates the end of a batch - part of the deserialization process status messages.
        /// </summary>
        PostBatch = 8,

        /// <summary>
        /// Indicates the end of results deserialization - part of the deserialization process status messages.
        /// </summary>
        End = 9,

        /// <summary>
        /// Indicates an invalid or incomplete process raw result file - part of deserialization process status indicators.
        /// </summary>
        DataMissingOrInvalid = 10,

        /// <summary>
        /// Indicates a type conflict - part of deserialization process status indicators.
        /// </summary>
        TypeConflict = 11,

        /// <summary>
        /// Indicates a process completion - part of deserialization process status indicators.
        /// </summary>
        Complete = 12
    }
}
