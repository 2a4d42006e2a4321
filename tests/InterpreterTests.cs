/*
 * Tests the Interpreter API on one shared interpreter P, started in the static constructor with
 * two arguments and given a Perl sub value that evals a string and rethrows its error. Push, Call
 * and Value drive calls from C#: a mark, the arguments, then callobj, with Value converting the
 * result by ToObject. Parallelization is disabled, so tests run one at a time against P.
 */
using System;
using System.Text;
using PerlRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public enum Color { Red, Green, Blue }

public class InterpreterTests {
    internal static Interpreter P;

    static InterpreterTests() {
	new Interpreter(ref P, new string[] { "one", "--err2out" }, false);
	P.eval("sub value { my $r = eval shift; die $@ if $@; $r }");
    }

    internal static void Push(params object[] args) {
	P.pushmark();
	foreach(object o in args)
	    P.pushobj(o);
    }

    internal static SV Call(string sub, params object[] args) {
	Exception e;
	Push(args);
	SV sv = P.callobj(false, sub, out e);
	// callobj reports failure through e instead of throwing, so Call rethrows it.
	if(e != null)
	    throw e;
	return sv;
    }

    // the .NET value of a Perl expression
    internal static object Value(string perl) {
	SV sv = Call("value", perl);
	return sv == null ? null : sv.ToObject();
    }

    [Fact]
    public void StartPutsArgsInArgvAndStderrOnStdout() {
	Assert.Equal("one --err2out", Value("\"@ARGV\""));
	// Equal device and inode numbers from stat show that STDERR now shares STDOUT's file.
	Assert.Equal(Value("join ',', (stat STDOUT)[0, 1]"), Value("join ',', (stat STDERR)[0, 1]"));
	Assert.Equal(0, Environment.ExitCode);
    }

    [Fact]
    public void EvalRunsCodeAndReportsPerlErrors() {
	P.eval("$main::x = 6 * 7");
	Assert.Equal(42, Value("$main::x"));
	PerlException pe = Assert.Throws<PerlException>(() => P.eval("die 'bad thing'"));
	Assert.Equal("bad thing", pe.Message);
	Assert.Matches(@"^   at unknown in \(eval \d+\):line 1$", pe.StackTrace);
	Exception e;
	P.eval("die \"no place\\n\"", out e);
	Assert.Equal("no place\n", e.Message);
	P.eval("1", out e);
	Assert.Null(e);
    }

    [Fact]
    public void PushobjHandsEachKindToPerl() {
	P.eval("sub show { join '|', map { ref($_) || ($_ // 'undef') } @_ }");
	SV aref = Call("value", "[1]");
	// Booleans arrive as 1 and '', the char as x, and every numeric type keeps its value up to
	// ulong and decimal; the array ref stays ARRAY and the StringBuilder is blessed as
	// PerlNET::Object.
	Assert.Equal("undef|s|1||x|-5|7|-300000|-9000000000|200|65000|4000000000|18000000000000000000|1.5|0.25|-2.5|ARRAY|PerlNET::Object",
	    Call("show", null, "s", true, false, 'x', (sbyte)-5, (short)7, -300000, -9000000000L, (byte)200,
		(ushort)65000, 4000000000u, 18000000000000000000ul, 1.5, 0.25f, -2.5m, aref, new StringBuilder()).ToString());
    }

    [Fact]
    public void CallsReturnObjectsScalarsAndArrays() {
	P.eval("package Shape; sub new { bless {}, shift } sub list { (1, 2, 3) } sub none { () }"
	    + " sub nested { [[1, 2], [3]] } sub colors { ('Blue', 1) } sub bools { ('', 1, '0', 'a') }"
	    + " sub big { (2**40, -1) } sub set { $main::set = $_[1] } sub fail { die \"no\\n\" }");
	Exception e;
	Push("Shape");
	// The third argument names a class the result must derive from: the same new call checked
	// against Other returns null.
	using(SV sv = P.callsv(true, "new", "Shape", out e))
	    Assert.True(sv.IsDerivedFrom("Shape"));
	Push("Shape");
	Assert.Null(P.callsv(true, "new", "Other", out e));
	Push("Shape", "done");
	P.callvoid(true, "set", out e);
	Assert.Equal("done", Value("$main::set"));
	Push("Shape");
	// callvoid and callobj both report the die message through e, and callobj then returns null.
	P.callvoid(true, "fail", out e);
	Assert.Equal("no\n", e.Message);
	Push("Shape");
	Assert.Null(P.callobj(true, "fail", out e));
	Assert.Equal("no\n", e.Message);
	Push("Shape");
	Assert.Equal(new int[] { 1, 2, 3 }, P.callarray(true, "list", true, out e, typeof(int[])));
	Push("Shape");
	// Color values come from both a name and a number: 'Blue' and 1 give Blue and Green.
	Assert.Equal(new Color[] { Color.Blue, Color.Green }, P.callarray(true, "colors", true, out e, typeof(Color[])));
	Push("Shape");
	Assert.Equal(new int[][] { new int[] { 1, 2 }, new int[] { 3 } }, P.callarray(true, "nested", false, out e, typeof(int[][])));
	Push("Shape");
	Assert.Empty((int[])P.callarray(true, "none", true, out e, typeof(int[])));
	Push("Shape");
	// Perl truth sets each bool: '' and '0' are false, while 1 and 'a' are true.
	Assert.Equal(new bool[] { false, true, false, true }, P.callarray(true, "bools", true, out e, typeof(bool[])));
	Push("Shape");
	Assert.Equal(new long[] { 1L << 40, -1 }, P.callarray(true, "big", true, out e, typeof(long[])));
    }

    [Fact]
    public void SVTakesTheKindOfThePerlValue() {
	Assert.Null(Value("undef"));
	Assert.Equal(3, Value("1 + 2"));
	Assert.Equal(0.5, Value("1 / 2"));
	Assert.Equal("7", Value("'7'"));
	// An array reference converts to AV, and its nested reference converts to another AV.
	AV av = (AV)Value("[1, 'a', [2, 3]]");
	Assert.Equal(3, av.Count);
	Assert.Equal("a", av[1].ToObject());
	Assert.Equal(2, ((AV)av[2].ToObject()).Count);
	// A scalar reference comes back as a plain SV, whose RV reaches the referenced string.
	SV sref = (SV)Value("\\'in'");
	Assert.Equal("in", sref.RV.ToObject());
	Assert.False(sref.IsDerivedFrom("Shape"));
    }

    [Fact]
    public void NewobjBlessesAnObjectThatReachesItsTarget() {
	StringBuilder target = new StringBuilder("mine");
	P.eval("sub target_of { PerlNET::target($_[0]) }");
	using(SV sv = P.newobj("Holder", new WeakReference(target), false)) {
	    Assert.True(sv.IsDerivedFrom("Holder"));
	    Assert.Same(target, Call("target_of", sv).ToObject());
	    Assert.Same(target, Call("target_of", sv).ToObject());
	}
    }
}
