/*
 * Wraps a native Perl scalar address and converts it to .NET values, choosing the conversion by
 * the kind code that sv_kind_ reports. Object and null kinds carry a GCHandle whose target is
 * returned; array references come back as AV. Only owned instances drop their reference on
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
public delegate object ToObject(SV sv);

public class SV : IDisposable {
	[DllImport("PerlNH", EntryPoint="sv_kind_")]
private static extern int sv_kind_(int sv);
	[DllImport("PerlNH", EntryPoint="sv_rv_")]
private static extern int sv_rv_(int sv);
	[DllImport("PerlNH", EntryPoint="sv_gch_")]
private static extern int sv_gch_(int sv);
	[DllImport("PerlNH", EntryPoint="sv_isa_")]
private static extern bool sv_isa_(int sv, string klass);
	[DllImport("PerlNH", EntryPoint="sv_dump_")]
private static extern void sv_dump_(int sv);

    // what sv_kind_ answers
    private const int UNDEF = 0, INT = 1, NUM = 2, STR = 3, ARRAYREF = 4, OBJECT = 5, NULL = 7;

    protected Interpreter interp;
    private int sv;
    private bool owned;

    public SV(Interpreter interp, int sv, bool owned) {
	this.interp = interp;
	this.sv = sv;
	this.owned = owned;
    }

    public SV(Interpreter interp, int sv) : this(interp, sv, false) {
    }

    public int Address {
	get { return sv; }
    }

    /// <summary>
    /// Clearing the address after decref stops this wrapper from pointing at a value it no longer
    /// holds.
    /// </summary>
    public void Dispose() {
	if(owned) {
	    interp.decref(sv);
	    sv = 0;
	}
    }

    public SV RV {
	get {
	    if(sv_kind_(sv) == ARRAYREF)
		return new AV(interp, sv_rv_(sv));
	    return new SV(interp, sv_rv_(sv));
	}
    }

    /// <summary>
    /// Kinds not matched below, NULL included, fall through and return this wrapper itself.
    /// </summary>
    public object ToObject() {
	switch(sv_kind_(sv)) {
	case UNDEF:
	    return null;
	case INT:
	    return interp.sv_2iv(sv);
	case NUM:
	    return interp.sv_2nv(sv);
	case STR:
	    return interp.sv_2pv(sv);
	case ARRAYREF:
	    return RV;
	case OBJECT:
	    return ((GCHandle)(IntPtr)sv_gch_(sv)).Target;
	}
	return this;
    }

    /// <summary>
    /// Any kind but NULL gives null; for NULL the GCHandle target is cast to Type.
    /// </summary>
    public Type GetNullType() {
	if(sv_kind_(sv) != NULL)
	    return null;
	return (Type)((GCHandle)(IntPtr)sv_gch_(sv)).Target;
    }

    public bool IsDerivedFrom(string type) {
	return sv_isa_(sv, type);
    }

    public void Dump() {
	sv_dump_(sv);
    }

    public override string ToString() {
	return interp.sv_2pv(sv);
    }

    public static explicit operator string(SV sv) {
	return sv.ToString();
    }

    // a converter to values of type t
    public static ToObject GetToObjectDelegate(Type t) {
	if(t == typeof(bool))
	    return delegate(SV sv) { return sv.interp.sv_2bool(sv.sv); };
	if(t == typeof(long))
	    return delegate(SV sv) { return sv.interp.sv_2i64(sv.sv); };
	return delegate(SV sv) { return Interpreter.convert(t, sv.ToObject()); };
    }
}

}
