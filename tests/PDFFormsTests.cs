/*
 * Tests that constructing PDFForms runs the new that Perl defines for ZenneVik::PDFForms, and that
 * Dispose frees the Perl object once.
 */
using PerlRuntime;
using Xunit;
using ZenneVik;

public class PDFFormsTests {
    [Fact]
    public void NewMakesThePerlObjectAndDisposeFreesIt() {
	__perl.Interp.eval("sub ZenneVik::PDFForms::DESTROY { $ZenneVik::freed++ } $ZenneVik::freed = 0");
	PDFForms forms = new PDFForms();
	Assert.True(forms.__self.IsDerivedFrom("ZenneVik::PDFForms"));
	forms.Dispose();
	Assert.Null(forms.__self);
	// A repeated Dispose must not run DESTROY again, so freed stays 1.
	forms.Dispose();
	__perl.Interp.eval("$ZenneVik::freed == 1 or die 'not freed'");
    }

    [Fact]
    public void NewCallsTheNewThatPerlDefines() {
	// no warnings silences Perl's warning about redefining new.
	__perl.Interp.eval("no warnings; sub ZenneVik::PDFForms::new { die \"no forms\\n\" }");
	Assert.Equal("no forms\n", Assert.Throws<PerlException>(() => new PDFForms()).Message);
	__perl.Interp.eval("no warnings; sub ZenneVik::PDFForms::new { $ZenneVik::made++; bless {}, shift }");
	using(PDFForms forms = new PDFForms())
	    __perl.Interp.eval("$ZenneVik::made == 1 or die 'not made by the Perl new'");
    }
}
