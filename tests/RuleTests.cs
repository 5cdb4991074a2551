/*
 * Unit tests for the command-file generator and for small helpers. ScmdFileTests gives each test a
 * temporary folder holding a one-layer board file and writes a template to scmd.txt. It runs
 * ScmdFile.Generate with that template and reads back the command file it writes, checking both
 * that file and the settings the ScmdFile object took from the template. RuleTests covers the
 * NUL-separated line reader and the rectangle helpers Union and Inflate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ActiveRoute;
using PCB;
using Xunit;

namespace ActiveRouter.Tests
{
    public class ScmdFileTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ARTest" + Guid.NewGuid().ToString("N"));

        public ScmdFileTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Board.PcbDoc"), "layer TopLayer\n");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns the ScmdFile so tests can read the values it parsed from the template, and hands
        /// back the written commands through the out parameter; the net list and the last list are
        /// empty, and TopLayer is the only layer.
        /// </summary>
        ScmdFile Generate(string template, out string commands)
        {
            string file = Path.Combine(folder, "scmd.txt");
            File.WriteAllText(file, template);
            IPCB_Board board = IPCB_ServerInterfaceHelper.GetPCBBoardByPath(PCB.GlobalVars.PCBServer, Path.Combine(folder, "Board.PcbDoc"));
            var scmdFile = new ScmdFile();
            string commandFile = Path.Combine(folder, "ActiveRoute.scmd");
            scmdFile.Generate(file, "Board.dsn", "Board.ses", commandFile, Path.Combine(folder, "none"), new List<IPCB_Net>(), board, new List<string> { "TopLayer" }, new List<string>());
            commands = File.ReadAllText(commandFile);
            return scmdFile;
        }

        [Fact]
        public void GenerateTakesTheTemplateCommands()
        {
            string commands;
            // expand_box is scaled by 10000, so 100 gives 1000000, and the later set route pass
            // wins over the earlier one. Ignore lines, expand_box and comment lines stay out of
            // the written commands, while the other commands are copied.
            ScmdFile scmdFile = Generate("expand_box 100\nset route pass 5\nset route pass 7\nignore net A B\n# note\nset same_net_checking on\n", out commands);

            Assert.Equal(100 * 10000, scmdFile.BoundsExpansion);
            Assert.False(scmdFile.BoundsDisabled);
            Assert.Equal(7, scmdFile.MaxPassCount);
            Assert.Contains("set route pass 7", commands);
            Assert.Contains("set same_net_checking on", commands);
            Assert.DoesNotContain("ignore net", commands);
            Assert.DoesNotContain("expand_box", commands);
            Assert.DoesNotContain("# note", commands);
        }

        [Fact]
        public void GenerateTakesABareDisableBox()
        {
            string commands;
            // A bare disable_box turns the bounds off but keeps the defaults: an expansion of
            // 4000000 and 150 passes.
            ScmdFile scmdFile = Generate("disable_box\n", out commands);

            Assert.True(scmdFile.BoundsDisabled);
            Assert.Equal(4000000, scmdFile.BoundsExpansion);
            Assert.Equal(150, scmdFile.MaxPassCount);
            Assert.DoesNotContain("disable_box", commands);
        }

        [Fact]
        public void GetSelectionCountReadsBothSelectionForms()
        {
            string file = Path.Combine(folder, "count.scmd");
            // The fromto form counts parenthesised pin pairs, here 2; the pin_class form counts
            // the listed pins, here 3; a file with neither gives 0.
            File.WriteAllText(file, "route\nselect fromto (U1-1 U2-1) (U1-2 U2-2)\n");
            Assert.Equal(2, new ScmdFile().GetSelectionCount(file));
            File.WriteAllText(file, "define (pin_class autoassign class1 (pins U1-1 U1-2 U1-3))\n");
            Assert.Equal(3, new ScmdFile().GetSelectionCount(file));
            File.WriteAllText(file, "route\n");
            Assert.Equal(0, new ScmdFile().GetSelectionCount(file));
        }
    }

    public class RuleTests
    {
        [Fact]
        public void NullTerminatedReaderSplitsLinesOnNul()
        {
            var reader = new NullTerminatedReader();
            var added = new List<string>();
            reader.LineAddedHandler += (sender, e) => added.Add(e.Line);
            // Characters arrive one at a time and NUL closes a line, so "ab" is logged while "c"
            // is held back.
            foreach (char c in "ab\0c")
                reader.Add(c);
            // -1 ends the input without logging the held "c".
            reader.Add(-1);
            Assert.Equal(new[] { "ab" }, reader.Log);

            // Flush appends its argument to the held text and logs the result as one line, "cd".
            reader.Flush("d");
            Assert.Equal(new[] { "ab", "cd" }, reader.Log);
            // LineAddedHandler fired once for each logged line, in the same order.
            Assert.Equal(reader.Log, added);
        }

        [Fact]
        public void UnionTakesTheOtherRectangleIntoThisOne()
        {
            // Union ignores an all-zero rectangle: the first call takes the other rectangle whole
            // rather than its minimum against 0, and the last call changes nothing.
            var rect = new CoordRect();
            rect.Union(new CoordRect { Left = 10, Bottom = 20, Right = 30, Top = 40 });
            Assert.Equal(new[] { 10, 20, 30, 40 }, new[] { rect.Left, rect.Bottom, rect.Right, rect.Top });

            // Each side takes the outer value: left min(10, 0) = 0, bottom min(20, 30) = 20, right
            // max(30, 50) = 50, top max(40, 35) = 40.
            rect.Union(new CoordRect { Left = 0, Bottom = 30, Right = 50, Top = 35 });
            Assert.Equal(new[] { 0, 20, 50, 40 }, new[] { rect.Left, rect.Bottom, rect.Right, rect.Top });

            rect.Union(new CoordRect());
            Assert.Equal(new[] { 0, 20, 50, 40 }, new[] { rect.Left, rect.Bottom, rect.Right, rect.Top });
        }

        [Fact]
        public void InflateCorrectsThePoints()
        {
            // Inflate moves each side outward by the amount, so 10,10,20,20 inflated by 5 gives
            // 5,5,25,25.
            var rect = new CoordRect { Left = 10, Bottom = 10, Right = 20, Top = 20 }.Inflate(5);
            Assert.Equal(new[] { 5, 5, 25, 25 }, new[] { rect.Left, rect.Bottom, rect.Right, rect.Top });

            // Inflating by -10 would put left at 20 and right at 10; the sides are put back in
            // order, giving 10,10,20,20.
            rect = new CoordRect { Left = 10, Bottom = 10, Right = 20, Top = 20 }.Inflate(-10);
            Assert.Equal(new[] { 10, 10, 20, 20 }, new[] { rect.Left, rect.Bottom, rect.Right, rect.Top });
        }
    }
}
