/*
 * Holds one process-wide static flag, false unless code sets it.
 */
namespace ResultProcessingToolData
{
    public sealed class ORPUFeatureToggle
    {
        public static bool ShowWarningForFeatureToggle = false;
    }
}
