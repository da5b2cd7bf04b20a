/*
 * Checks TraceHelper in fresh temp directories: how the next numbered trace file is named, and
 * that changing only the level for the same file keeps a single listener writing to it.
 */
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

            // Numbers compare as numbers, so trace-10 beats trace-2 and the next is 11; the
            // expected path uses a backslash separator.
            Assert.Equal(dir + "\\trace-11.log", next);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void A_new_level_for_the_same_file_keeps_one_listener()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string file = Path.Combine(dir, "trace.log");
            TraceHelper.GetHelper().ChangeTracing(file, 4);
            TraceHelper.GetHelper().ChangeTracing(file, 3);
            TraceHelper.TraceError("entry");
            TraceHelper.GetHelper().ChangeTracing("", 0);

            Assert.Equal(new string[] { file }, Directory.GetFiles(dir));
            // Splitting on "entry" gives two parts only if it was written once, not once per
            // listener.
            Assert.Equal(2, File.ReadAllText(file).Split(new string[] { "entry" }, StringSplitOptions.None).Length);
            Directory.Delete(dir, true);
        }
    }
}
