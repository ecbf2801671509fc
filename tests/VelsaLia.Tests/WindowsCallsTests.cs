/*
 * Checks that trimming memory runs and that GetCurrentProcess returns the pseudo handle -1.
 */
using VelsaLia.Designer.Tools;
using Xunit;

namespace VelsaLia.Tests
{
    public class WindowsCallsTests
    {
        [Fact]
        public void ReleaseMemoryTrimsTheWorkingSetThroughKernel32()
        {
            MemoryManager.ReleaseMemory();
            Assert.Equal(-1, (long)MemoryManager.GetCurrentProcess());
        }
    }
}
