using System.IO;
using System.Threading;
using Xunit;

namespace ExplorerColumns.Tests
{
    public class FilesTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal("1 MB", Files.SizeText(1024L * 1024));
        }
    }
}
