/*
 * Tests how Perl code reaches .NET through PerlNET functions and method syntax: construction,
 * static calls, properties, fields, arrays, enums, overloads and exceptions, each run through
 * InterpreterTests.Value. Sample holds the members under test; its static Counter is reset before
 * use and Boom is compared by identity.
 */
using System;
using System.IO;
using Xunit;

public class Sample {
    public static int Counter;
    public static readonly Exception Boom = new InvalidOperationException("boom");
    public string Name = "n";
    public int Size { get; set; }
    public string[] Items = { "a", "b" };
    public string Kind(object o) { return "object"; }
    public string Kind(string s) { return "string"; }
    public string Kind(Sample s) { return "sample"; }
    public void Fail() { throw Boom; }
    public override string ToString() { return "sample " + Name; }
}

public class CallbackTests {
    static object Value(string perl) {
	return InterpreterTests.Value(perl);
    }

    [Fact]
    public void PerlCodeUsesDotNet() {
	// Fields in order: the built string ab3 and its Length 3, Math.Max giving 5, the list count 3
	// and $list->[2] being 3, the list read through PerlNET::in, the enum as Blue and 2, and ''
	// because an empty ArrayList is false.
	Assert.Equal("ab3|3|5|3|3|1,2,3|Blue|2|", Value("package UsesDotNet; use namespace 'System.Text';"
	    + " my $sb = PerlNET::new('StringBuilder', 'a'); $sb->Append('b')->Append(3);"
	    + " my $list = PerlNET::new('System.Collections.ArrayList'); $list->Add($_) for 1 .. 3;"
	    + " my $blue = PerlNET::enum('Color', 'Blue');"
	    + " join '|', \"$sb\", PerlNET::get($sb, 'Length'), PerlNET::call('System.Math', 'Max', 2, 5),"
	    + " scalar(@$list), $list->[2], join(',', PerlNET::in($list)), \"$blue\", $blue + 0,"
	    + " PerlNET::new('System.Collections.ArrayList') ? 'full' : ''"));
    }

    [Fact]
    public void TypesAreFoundByFullNameOrThroughUseNamespace() {
	Assert.Equal("System.Text.StringBuilder", Value("package WithNs; use namespace 'System.IO', 'System.Text';"
	    + " PerlNET::typeof('StringBuilder')->FullName"));
	// This package has no use namespace, so the short name StringBuilder is not found.
	Exception e = Assert.Throws<ApplicationException>(() => Value("package WithoutNs; PerlNET::new('StringBuilder')"));
	Assert.Equal("Can't locate type StringBuilder", e.Message);
    }

    [Fact]
    public void PropertiesFieldsArraysAndIndexers() {
	Sample.Counter = 0;
	// Size is set from the string '12', and Items[0] is stored through $items, which then reads
	// back as z,b, so stores reach the .NET objects.
	Assert.Equal("12|x|7|z,b|2|q", Value("my $s = PerlNET::new('Sample'); PerlNET::set($s, 'Size', '12');"
	    + " PerlNET::set($s, 'Name', 'x'); PerlNET::set('Sample', 'Counter', 7);"
	    + " my $items = $s->Items; $items->[0] = 'z';"
	    + " my $list = PerlNET::new('System.Collections.ArrayList'); $list->Add(1); $list->[0] = 'q';"
	    + " join '|', PerlNET::get($s, 'Size'), $s->Name, PerlNET::get('Sample', 'Counter'),"
	    + " join(',', @$items), scalar(@$items), $list->[0]"));
	Exception e = Assert.Throws<ApplicationException>(() => Value("PerlNET::get(PerlNET::new('Sample'), 'Missing')"));
	Assert.Equal("Can't locate any property or field called 'Missing' for Sample", e.Message);
    }

    [Fact]
    public void OverloadsFollowArgumentTypesAndTypedNulls() {
	// undef picks the object overload, a typed null picks the Sample one and 'x' picks the string
	// one; $f is a Func bound to $s->ToString.
	Assert.Equal("sample|object|string|sample n", Value("my $s = PerlNET::new('Sample');"
	    + " my $f = PerlNET::new('System.Func`1[System.String]', $s, 'ToString');"
	    + " join '|', $s->Kind(PerlNET::null(PerlNET::typeof('Sample'))), $s->Kind(undef), $s->Kind('x'), $f->Invoke"));
    }

    [Fact]
    public void DotNetExceptionsCrossPerlAsTheSameObject() {
	// Caught by Perl eval, the exception is a PerlNET::Object in $@; uncaught, the same Boom
	// instance reaches C# through eval's out parameter and as the thrown exception.
	Assert.Equal("PerlNET::Object boom", Value("eval { PerlNET::new('Sample')->Fail }; ref($@) . ' ' . $@->Message"));
	Exception e;
	InterpreterTests.P.eval("PerlNET::new('Sample')->Fail", out e);
	Assert.Same(Sample.Boom, e);
	Assert.Same(Sample.Boom, Assert.Throws<InvalidOperationException>(() => Value("PerlNET::new('Sample')->Fail")));
    }

    [Fact]
    public void DumpWritesThePerlValueToStderr() {
	string file = Path.GetTempFileName();
	Value("open my $saved, '>&', \\*STDERR; open STDERR, '>', '" + file + "';"
	    + " PerlNET::dump('hello'); open STDERR, '>&', $saved");
	Assert.Contains("\"hello\"", File.ReadAllText(file));
	File.Delete(file);
    }
}
