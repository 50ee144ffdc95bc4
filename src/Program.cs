/*
 * Loads a .NET assembly with Mono.Cecil, visits every method body in its main module, including
 * nested types, and either collects or rewrites the operands of ldstr instructions. Extract writes
 * the distinct non-empty literals, sorted and Base64-encoded, as UTF-8 lines without a byte-order
 * mark. Inject applies a Base64 tab-separated map, saves a new assembly and prints the replacement
 * count.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program {
    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    static string UnB64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

    // uso:
    //   asmstr extract   in.dll  strings.b64
    //   asmstr inject    in.dll  map.tsv  out.dll
    public static int Main(string[] args) {
        if (args.Length < 1) return 2;
        if (args[0] == "extract" && args.Length >= 3) {
            var asm = AssemblyDefinition.ReadAssembly(args[1], new ReaderParameters { InMemory = true });
            var set = new HashSet<string>();
            foreach (var m in Methods(asm))
                if (m.HasBody)
                    foreach (var ins in m.Body.Instructions)
                        if (ins.OpCode == OpCodes.Ldstr && ins.Operand is string s && s.Length > 0)
                            set.Add(s);
            // Sorting happens before encoding, so the order follows the text and not the Base64
            // output.
            File.WriteAllLines(args[2], set.OrderBy(x => x).Select(B64), new UTF8Encoding(false));
            return 0;
        }
        if (args[0] == "inject" && args.Length >= 4) {
            var map = new Dictionary<string, string>();
            foreach (var line in File.ReadLines(args[2], Encoding.UTF8)) {
                var p = line.Split('\t');
                // Lines without a tab are skipped, and a later line with the same decoded key
                // overwrites an earlier one.
                if (p.Length >= 2) map[UnB64(p[0])] = UnB64(p[1]);
            }
            var asm = AssemblyDefinition.ReadAssembly(args[1], new ReaderParameters { InMemory = true });
            int n = 0;
            foreach (var m in Methods(asm))
                if (m.HasBody)
                    foreach (var ins in m.Body.Instructions)
                        if (ins.OpCode == OpCodes.Ldstr && ins.Operand is string s && map.ContainsKey(s)) {
                            ins.Operand = map[s];
                            n++;
                        }
            asm.Write(args[3]);
            Console.WriteLine("changed=" + n);
            return 0;
        }
        Console.Error.WriteLine("uso: extract in.dll strings.b64 | inject in.dll map.tsv out.dll");
        return 2;
    }

    static IEnumerable<MethodDefinition> Methods(AssemblyDefinition asm) {
        foreach (var t in asm.MainModule.Types)
            foreach (var m in Walk(t))
                yield return m;
    }

    /// <summary>
    /// Recursion is needed because MainModule.Types holds only top-level types.
    /// </summary>
    static IEnumerable<MethodDefinition> Walk(TypeDefinition type) {
        foreach (var m in type.Methods) yield return m;
        foreach (var nt in type.NestedTypes)
            foreach (var m in Walk(nt))
                yield return m;
    }
}
