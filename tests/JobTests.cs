/*
 * Runs Program.Main in-process against this test assembly, so Nested's literals are real input.
 * One test extracts string literals to a file of Base64 lines, another injects replacements from a
 * tab-separated map and reads the output with Mono.Cecil, and one checks bad arguments. Tests
 * redirect Console globally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

public class JobTests {
    // Its literals stand nowhere else in this assembly; in Base64, "nested" is bmVzdGVk.
    public static class Nested {
        /// <summary>
        /// The repeated literal checks deduplication and that every occurrence is replaced; the
        /// empty one must stay out and untouched.
        /// </summary>
        public static string[] Words() { return new[] { "nested", "", "nested" }; }
    }

    static readonly string Dll = typeof(JobTests).Assembly.Location;

    [Fact]
    public void ExtractWritesDistinctNonEmptyLiteralsSortedAsBase64Lines() {
        var file = Path.GetTempFileName();
        Assert.Equal(0, Program.Main(new[] { "extract", Dll, file }));
        // 0xEF would begin a UTF-8 byte-order mark.
        Assert.NotEqual(0xEF, File.ReadAllBytes(file)[0]);
        var lines = File.ReadAllLines(file);
        var texts = lines.Select(l => Encoding.UTF8.GetString(Convert.FromBase64String(l))).ToList();
        // Any empty, repeated or out-of-order text makes this differ.
        Assert.Equal(texts.Where(t => t != "").Distinct().OrderBy(t => t), texts);
        Assert.Contains("bmVzdGVk", lines);
    }

    [Fact]
    public void InjectSkipsLinesWithoutTabAndLetsTheLaterKeyWin() {
        var map = Path.GetTempFileName();
        var output = Path.GetTempFileName();
        // The same key appears twice, so the last value must win.
        File.WriteAllText(map, "bmVzdGVk\tb2xk\nno tab\nbmVzdGVk\tbmV3\n");
        var stdout = new StringWriter();
        Console.SetOut(stdout);
        Assert.Equal(0, Program.Main(new[] { "inject", Dll, map, output }));
        // Two matches the two "nested" literals in Words.
        Assert.Equal("changed=2", stdout.ToString().Trim());
        var words = AssemblyDefinition.ReadAssembly(output).MainModule.GetType("JobTests/Nested").Methods
            .Single(m => m.Name == "Words").Body.Instructions
            .Where(i => i.OpCode == OpCodes.Ldstr).Select(i => (string)i.Operand);
        Assert.Equal(new[] { "new", "", "new" }, words);
    }

    [Fact]
    public void BadArgumentsExitTwoAndPrintUsage() {
        Assert.Equal(2, Program.Main(new string[0]));
        foreach (var args in new[] { new[] { "list", "a", "b" }, new[] { "extract", "a" } }) {
            var stderr = new StringWriter();
            Console.SetError(stderr);
            Assert.Equal(2, Program.Main(args));
            Assert.StartsWith("uso:", stderr.ToString());
        }
    }
}
