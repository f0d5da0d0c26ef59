using System.IO;
using Xunit;

namespace Tests
{
    public class GpsconsoleTests
    {
        readonly string folder = Programs.NewFolder();

        [Fact]
        public void WithoutArgumentsPrintsNoticeAndUsage()
        {
            var result = Programs.Run(folder, Programs.Gpsconsole, "1");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("gpsconsole\n", result.Output);
            Assert.Contains("Copyright ©", result.Output);
            Assert.Contains("Arguments missing!!", result.Output);
            Assert.Contains("Usage: <COM#> <filename> [<baud>] [<options(parameters)>]", result.Output);
        }
    }
}
