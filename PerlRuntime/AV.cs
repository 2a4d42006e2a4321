/*
 * Wraps a native Perl array address; Count and the indexer query it through PerlNH, and each
 * element read yields a new unowned SV.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
public class AV : SV {
	[DllImport("PerlNH", EntryPoint="av_len_")]
private static extern int av_len_(int av);
	[DllImport("PerlNH", EntryPoint="av_fetch_")]
private static extern int av_fetch_(int av, int i);

    public AV(Interpreter interp, int av) : base(interp, av) {
    }

    public int Count {
	get { return av_len_(Address); }
    }

    public SV this[int i] {
	get { return new SV(interp, av_fetch_(Address, i)); }
    }
}

}
