// Stand-in for the mod libraries' IL hooks (not the real one): ILHook hands the patch on to Lib.Harmony as a
// transpiler; the method body is shown to the manipulator as Mono.Cecil instructions whose operands are the
// reflection objects (MethodInfo, FieldInfo, Label...) Harmony reads, and turned back afterwards.
// The netstandard2.1 build is only the mod's compile surface: there ILHook patches nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;
#if NET
using HarmonyLib;
using Emit = System.Reflection.Emit;
#endif

namespace MonoMod.RuntimeDetour
{
    public class ILHook
    {
#if NET
        private static readonly Dictionary<MethodBase, (Harmony harmony, List<ILContext.Manipulator> manipulators)> hooked = new();
        private static readonly HarmonyMethod transpiler = new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static));

        // All hooks on one method share one Harmony patch whose transpiler runs their manipulators in order.
        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            lock (hooked)
            {
                if (!hooked.TryGetValue(from, out var entry))
                    hooked[from] = entry = (new Harmony("stand-in.ilhook." + hooked.Count), new List<ILContext.Manipulator>());
                else
                    entry.harmony.Unpatch(from, HarmonyPatchType.Transpiler, entry.harmony.Id);
                entry.manipulators.Add(manipulator);
                try
                {
                    entry.harmony.Patch(from, transpiler: transpiler);
                }
                catch
                {
                    entry.manipulators.Remove(manipulator);
                    if (entry.manipulators.Count > 0) entry.harmony.Patch(from, transpiler: transpiler);
                    throw;
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var list = new List<CodeInstruction>(instructions);
            foreach (var manipulator in hooked[original].manipulators)
            {
                var il = new ILContext(list);
                manipulator(il);
                list = il.ToHarmony();
            }
            return list;
        }
#else
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) { }
#endif
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        internal readonly List<Instruction> Instrs = new List<Instruction>();

#if NET
        private static Dictionary<short, OpCode> cecilOps;
        private static Dictionary<short, Emit.OpCode> emitOps;
        // Instructions carried over from Harmony keep their CodeInstruction (labels, exception blocks).
        private readonly Dictionary<Instruction, CodeInstruction> origin = new Dictionary<Instruction, CodeInstruction>();

        internal ILContext(List<CodeInstruction> code)
        {
            Maps();
            foreach (var ci in code)
            {
                var ins = Instruction.Create(OpCodes.Nop);
                ins.OpCode = cecilOps[ci.opcode.Value];
                ins.Operand = ci.operand;
                Instrs.Add(ins);
                origin[ins] = ci;
            }
        }

        private static void Maps()
        {
            if (cecilOps != null) return;
            var c = new Dictionary<short, OpCode>();
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.GetValue(null) is OpCode op) c[op.Value] = op;
            var e = new Dictionary<short, Emit.OpCode>();
            foreach (var f in typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.GetValue(null) is Emit.OpCode op) e[op.Value] = op;
            emitOps = e;
            cecilOps = c;
        }

        internal List<CodeInstruction> ToHarmony()
        {
            var result = new List<CodeInstruction>(Instrs.Count);
            foreach (var ins in Instrs)
            {
                object operand = ins.Operand;
                var op = emitOps[ins.OpCode.Value];
                if (operand is Delegate d)
                {
                    var call = (CodeInstruction)typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure))
                        .MakeGenericMethod(d.GetType()).Invoke(null, new object[] { d });
                    op = call.opcode;
                    operand = call.operand;
                }
                if (origin.TryGetValue(ins, out var ci))
                {
                    ci.opcode = op;
                    ci.operand = operand;
                    result.Add(ci);
                }
                else result.Add(new CodeInstruction(op, operand));
            }
            return result;
        }
#endif
    }

    public class ILCursor
    {
        private readonly ILContext context;

        public ILCursor(ILContext il) => context = il;

        public int Index { get; set; }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                bool all = true;
                for (int j = 0; j < predicates.Length && all; j++)
                    all = predicates[j](instrs[i + j]);
                if (!all) continue;
                Index = i;
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(opcode, null);

        // A static method is called directly; anything else (closures, instance methods) goes through Harmony's closure call.
        public void EmitDelegate<T>(T cb) where T : Delegate
        {
            if (cb.Target == null && cb.Method.IsStatic) Insert(OpCodes.Call, cb.Method);
            else Insert(OpCodes.Call, cb);
        }

        private ILCursor Insert(OpCode opcode, object operand)
        {
            var ins = Instruction.Create(OpCodes.Nop);
            ins.OpCode = opcode;
            ins.Operand = operand;
            context.Instrs.Insert(Index, ins);
            Index++;
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt)
            && instr.Operand is MethodBase m && m.DeclaringType == typeof(T) && m.Name == name;
    }
}
