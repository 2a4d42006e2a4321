/*
 * Carries a Perl error message and reports a supplied trace string as its StackTrace.
 */
using System;

namespace PerlRuntime {
public class PerlException : Exception {
    private string trace;

    public PerlException(string msg, string trace) : base(msg) {
	this.trace = trace;
    }

    public override string StackTrace {
	get { return trace; }
    }
}

}
