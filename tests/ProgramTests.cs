/*
 * xUnit tests that write a temporary car file, run the same two-step renumbering Main uses, and
 * compare the rewritten lines. They cover plain numeric ids, prefixed hex ids in V1 files, backups
 * kept across repeated rewrites, a duplicated definition that must throw, and blank lines.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CarRouteIdRenumberer.Tests
{
    public class ProgramTests
    {
        private static string WriteCarFile(string content)
        {
            // Each file gets its own fresh temporary folder, so the backup names one test checks
            // never collide with another test's files.
            string filePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "routes.car");
            File.WriteAllText(filePath, content);
            return filePath;
        }

        // Runs one file the way Main does and returns the rewritten lines.
        private static string[] Renumber(string filePath)
        {
            // The id map must be built from the unchanged file before ProcessCarFile rewrites it.
            var idLinkDictionary = Program.GetRoutesNewIds(filePath);
            Program.ProcessCarFile(filePath, idLinkDictionary);
            return File.ReadAllLines(filePath);
        }

        [Fact]
        public void PlainFileIsRenumberedInDeclarationOrder()
        {
            // Definitions @5 and @3 become 0 and 1 in file order. The used-only id 9 takes the
            // next number, 2. The line "short|5" is expected to be dropped.
            string filePath = WriteCarFile("0 header\nh2\nu|5|x\nu|3|y\nu|9|z\nshort|5\n@5|a|1\n@3|b\n");

            Assert.Equal(new[] { "0 header", "h2", "u|0|x", "u|1|y", "u|2|z", "@0|a|1", "@1|b" }, Renumber(filePath));
        }

        [Fact]
        public void MigratedFileKeepsPrefixAndCountsInHex()
        {
            // Builds B20 followed by A21 through A30, which gives eleven definitions with the
            // first one under a different prefix.
            string[] oldIds = Enumerable.Range(0, 11).Select(i => (i == 0 ? "B" : "A") + (20 + i)).ToArray();
            string filePath = WriteCarFile("V1 header\nh2\nu|A30|x\n" + string.Concat(oldIds.Select(id => "@" + id + "|d\n")));

            // Counting is in hex, so the eleventh definition, index 10, is written as prefix A
            // plus digit A.
            string[] newIds = { "B0", "A1", "A2", "A3", "A4", "A5", "A6", "A7", "A8", "A9", "AA" };
            Assert.Equal(new[] { "V1 header", "h2", "u|AA|x" }.Concat(newIds.Select(id => "@" + id + "|d")), Renumber(filePath));
        }

        [Fact]
        public void MigratedFileUndefinedRouteKeepsItsOwnPrefix()
        {
            string filePath = WriteCarFile("V1 header\nh2\nu|A7|x\nu|B9|y\n@A7|a\n@A3|b\n");

            // The used-only B9 takes index 2 after the two definitions but keeps its own prefix B.
            Assert.Equal(new[] { "V1 header", "h2", "u|A0|x", "u|B2|y", "@A0|a", "@A1|b" }, Renumber(filePath));
        }

        [Fact]
        public void EachRewriteKeepsANewBackup()
        {
            string original = "0 header\nh2\nu|5|x\n@5|a\n";
            string filePath = WriteCarFile(original);
            string folder = Path.GetDirectoryName(filePath);

            Renumber(filePath);
            string firstResult = File.ReadAllText(filePath);
            Renumber(filePath);

            Assert.Equal(original, File.ReadAllText(Path.Combine(folder, "routes.car.bkp")));
            // The second run finds routes.car.bkp taken, so it stores the first result as routes
            // (1).car.bkp.
            Assert.Equal(firstResult, File.ReadAllText(Path.Combine(folder, "routes (1).car.bkp")));
        }

        [Fact]
        public void RouteDefinedTwiceThrowsAndLeavesFile()
        {
            string original = "0 header\nh2\nu|5|x\n@5|a\n@5|b\n";
            string filePath = WriteCarFile(original);

            // The duplicate @5 must throw before anything is written, leaving no backup behind.
            Assert.Throws<ArgumentException>(() => Renumber(filePath));
            Assert.Equal(original, File.ReadAllText(filePath));
            Assert.False(File.Exists(filePath + ".bkp"));
        }

        [Theory]
        [InlineData("0 h\nh2\nu|5|x\n\nu|3|y\n@5|a\n@3|b\n", "0 h,h2,u|0|x,u|1|y,@0|a,@1|b")]
        [InlineData("0 h\nh2\nu|5|x\n\nu|3|y\n@5|a\n@3|b\n\n", "0 h,h2,u|0|x,u|1|y,@0|a,@1|b")]
        [InlineData("0 h\nh2\n@5|a\n@3|b\n", "0 h,h2,@0|a,@1|b")]
        public void BlankLinesAndMissingUsagesKeepAllDefinitions(string content, string expected)
        {
            // Expected lines are joined by commas. Blank lines vanish, and definitions with no
            // usages are still renumbered.
            Assert.Equal(expected.Split(','), Renumber(WriteCarFile(content)));
        }
    }
}
