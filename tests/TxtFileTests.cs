/*
 * Checks that TxtFile joins its initial text, appended text and a line added after a newline, and
 * writes the result to name.txt in the given folder.
 */
using System;
using System.IO;
using Xunit;

namespace MM433固件升级软件.Tests
{
    public class TxtFileTests
    {
        [Fact]
        public void CreateWritesTheJoinedContentToNameDotTxt()
        {
            // A GUID-named temp folder keeps runs apart, and the finally block deletes it even
            // when the assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                TxtFile file = new TxtFile("log", folder, "start");
                file.AddContent(" 1");
                file.AddContentNewLine("end");
                file.Create();
                Assert.Equal("start 1" + Environment.NewLine + "end", File.ReadAllText(Path.Combine(folder, "log.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
