/*
 * Holds the extension strings and glob patterns for raw result files and info files, plus resource
 * symbols used for translation, such as the message-box caption and browse-dialog title.
 */
namespace ResultProcessingToolData
{
    /// <summary>
    /// Defines constants that are used in offline results processing.
    /// </summary>
    public class OfflineProcessingConstants
    {
        #region Constructor

        public OfflineProcessingConstants() { }

        #endregion

        #region Logical Constants

        public static string INFO_EXTENSION = "tsrinfo";
        /// <summary>
        /// Static initializers run in declaration order, so each derived value must stay below the
        /// field it reads; this one yields ".tsrinfo", and INFO_PATTERN yields "*.tsrinfo".
        /// </summary>
        public static string INFO_DOT_EXTENSION = string.Concat(".", INFO_EXTENSION);
        public static string RESULT_FILE_EXTENSION = "tsr";
        public static string RESULT_FILE_DOT_EXTENSION = string.Concat(".", RESULT_FILE_EXTENSION);
        public static string RESULT_FILE_PATTERN = string.Concat("*.", RESULT_FILE_EXTENSION);
        public static string INFO_PATTERN = string.Concat("*.", INFO_EXTENSION);

        #endregion

        #region Translatable Resource Constants

        /// <summary>
        /// These values are lookup symbols, not display text; OFFLINE_PROCESSING_UTILITY and
        /// BROWSE_DLG_TITLE, for example, are passed to Translate to get the caption text.
        /// </summary>
        public static string ERR_FILE_ALREADY_EXISTS = "ERR_FILE_ALREADY_EXISTS";
        public static string OFFLINE_PROCESSING_UTILITY = "OFFLINE_PROCESSING_UTILITY";
        public static string ERR_MOVE_FILES_TO_INBOX = "ERR_MOVE_FILES_TO_INBOX";
        public static string ERR_MOVE_FILES_TO_OUTBOX = "ERR_MOVE_FILES_TO_OUTBOX";
        public static string PROFILES_CONTROL_BROWSE = "PROFILES_CONTROL_BROWSE";
        public static string BROWSE_DLG_TITLE = "BROWSE_DLG_TITLE";
        public static string ERR_PROFILE_ERROR_INFO = "ERR_PROFILE_ERROR_INFO";
        public static string TEENGINE_RESOURCE_INI_SECTION = "ENGINE";
        public static string TEENGINE_TSR_WARNING_SYMBOL = "TSR_FEATURE_TOGGLE_WARNING";

        #endregion
    }
}
