using Xunit;

namespace EvviLin.Tests
{
    public class UpdaterProgramTests
    {
        [Fact]
        public void Placeholder()
        {
            Assert.True(true);
        }
    }
}
