using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResultProcessingToolData.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Placeholder()
        {
            Assert.Equal(LoggingLevel.Warn, Logger.LoggingLevelFromString("Warn"));
        }
    }
}
