using System;
using System.IO;
using Xunit;

namespace Galvetro.Mediator.Tests
{
    public class TraceHelperTests
    {
        [Fact]
        public void Next_trace_file_follows_the_highest_number()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(dir, "trace-2.log"), "");
            File.WriteAllText(Path.Combine(dir, "trace-10.log"), "");

            string next = TraceHelper.GetNextFilename(Path.Combine(dir, "trace.log"));

            Assert.Equal(dir + "\\trace-11.log", next);
            Directory.Delete(dir, true);
        }
    }
}
