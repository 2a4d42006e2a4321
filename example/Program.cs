/*
 * Creates and disposes a ZenneVik.PDFForms, then runs Perl that builds a .NET StringBuilder, and
 * calls a Perl sub from C#.
 */
using System;
using PerlRuntime;
using ZenneVik;

class Example {
    static void Main() {
	using(PDFForms forms = new PDFForms())
	    Console.WriteLine("made a ZenneVik.PDFForms");

	Interpreter perl = null;
	new Interpreter(ref perl, null, false);
	perl.eval("$| = 1; use namespace 'System.Text';"
	    + " my $sb = PerlNET::new('StringBuilder', 'Hello'); $sb->Append(', .NET');"
	    + " print \"Perl built '$sb', length \", PerlNET::get($sb, 'Length'), \"\\n\";");

	perl.eval("sub greet { my ($who, $times) = @_; join ' ', ($who) x $times }");
	Exception e;
	// The mark goes first so that callobj can tell where the arguments to greet begin.
	perl.pushmark();
	perl.pushobj("hi");
	perl.pushobj(3);
	using(SV sv = perl.callobj(false, "greet", out e))
	    Console.WriteLine("greet('hi', 3) = " + (e != null ? e.Message : sv.ToString()));
    }
}
