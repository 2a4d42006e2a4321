/*
 * Hosts an embedded Perl interpreter through the native PerlNH library, and the native side calls
 * back into .NET objects through this same instance. Outgoing calls follow a stack protocol:
 * pushmark, then one push per argument, then one of the call methods, whose native error value
 * exception turns into a .NET exception. Incoming callbacks receive objects as integer GCHandle
 * values and resolve type names through cached reflection lookups. They report failures by storing
 * a new GCHandle to the caught exception in the ref e argument. Values returned to native code go
 * through wrap, which sets rt to 1 when the result is a handle or a converted char.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace PerlRuntime {
[ClassInterface(ClassInterfaceType.None)]
public class Interpreter : IInterpreter {
	/// <summary>
	/// Writes the message to an attached debugger through the Windows OutputDebugString call; the
	/// alert and error traces below use it.
	/// </summary>
	[DllImport("kernel32", EntryPoint="OutputDebugString")]
public static extern void debug(string message);

	/// <summary>
	/// create receives this instance as the callback interface; exitstatus goes in with a seed
	/// value and comes back as the status used for the exit code.
	/// </summary>
	[DllImport("PerlNH", EntryPoint="create")]
private static extern int create(
	IInterpreter interp, string license,
	bool debug, string filename, string progname,
	string check, int paperl, ref int exitstatus);

	[DllImport("PerlNH", EntryPoint="destroy")]
private static extern void destroy(int perl);

	[DllImport("PerlNH", EntryPoint="eval")]
private static extern void eval(int perl, string cmd, out int err);

	[DllImport("PerlNH", EntryPoint="newobj")]
private static extern int newobj(int perl, string package, IntPtr weak, bool mixed);

	[DllImport("PerlNH", EntryPoint="callvoid")]
private static extern void callvoid(int perl, bool method, string sub, out int err);

	[DllImport("PerlNH", EntryPoint="callobj")]
private static extern int callobj(int perl, bool method, string sub, out int err);

	[DllImport("PerlNH", EntryPoint="callarray")]
private static extern int callarray(int perl, bool method, string sub, bool wantarray, out int err);

	[DllImport("PerlNH", EntryPoint="pushmark")]
private static extern void pushmark(int perl);
	[DllImport("PerlNH", EntryPoint="pushstr")]
private static extern void pushstr(int perl, [MarshalAs(UnmanagedType.BStr)] string s);
	[DllImport("PerlNH", EntryPoint="pushgch")]
private static extern void pushgch(int perl, IntPtr i);
	[DllImport("PerlNH", EntryPoint="pushsv")]
private static extern void pushsv(int perl, int sv);

	[DllImport("PerlNH", EntryPoint="pushnull")]
private static extern void pushnull(int perl);
	[DllImport("PerlNH", EntryPoint="pushBoolean")]
private static extern void pushBoolean(int perl, bool b);
	[DllImport("PerlNH", EntryPoint="pushChar")]
private static extern void pushChar(int perl, int ch);
	[DllImport("PerlNH", EntryPoint="pushDouble")]
private static extern void pushDouble(int perl, double d);
	[DllImport("PerlNH", EntryPoint="pushSingle")]
private static extern void pushSingle(int perl, float f);
	[DllImport("PerlNH", EntryPoint="pushSByte")]
private static extern void pushSByte(int perl, sbyte b);
	[DllImport("PerlNH", EntryPoint="pushInt16")]
private static extern void pushInt16(int perl, short i);
	[DllImport("PerlNH", EntryPoint="pushInt32")]
private static extern void pushInt32(int perl, int i);
	[DllImport("PerlNH", EntryPoint="pushInt64")]
private static extern void pushInt64(int perl, long i);
	[DllImport("PerlNH", EntryPoint="pushByte")]
private static extern void pushByte(int perl, byte b);
	[DllImport("PerlNH", EntryPoint="pushUInt16")]
private static extern void pushUInt16(int perl, ushort i);
	[DllImport("PerlNH", EntryPoint="pushUInt32")]
private static extern void pushUInt32(int perl, uint i);
	[DllImport("PerlNH", EntryPoint="pushUInt64")]
private static extern void pushUInt64(int perl, ulong i);
	[DllImport("PerlNH", EntryPoint="pushDecimal")]
private static extern void pushDecimal(int perl, decimal d);

	[DllImport("PerlNH", EntryPoint="decref")]
private static extern void decref(int perl, int sv);

	[DllImport("PerlNH", EntryPoint="sv_2bool_")]
private static extern bool sv_2bool_(int perl, int sv);
	[DllImport("PerlNH", EntryPoint="sv_2iv_")]
private static extern int sv_2iv_(int perl, int sv);
	[DllImport("PerlNH", EntryPoint="sv_2nv_")]
private static extern double sv_2nv_(int perl, int sv);
	[DllImport("PerlNH", EntryPoint="sv_2pv_")]
    [return: MarshalAs(UnmanagedType.BStr)]
private static extern string sv_2pv_(int perl, int sv);
	[DllImport("PerlNH", EntryPoint="sv_2i64_")]
private static extern long sv_2i64_(int perl, int sv);


    /// <summary>
    /// True while perl holds a nonzero native handle; becomes false once ProcessExit destroys the
    /// interpreter.
    /// </summary>
    public bool IsAlive {
	get { return perl != 0; }
    }

    /// <summary>
    /// Native interpreter handle passed to every native call; it is set only in argv and reset to 0
    /// by ProcessExit.
    /// </summary>
    private int perl = 0;
    private string license = null;
	private string filename;
	private string[] args;

    /// <summary>
    /// Maps a full type name to its Type, or to null once every loaded assembly was searched
    /// without a match, so a miss is not rescanned.
    /// </summary>
    private Hashtable globaltypes = new Hashtable();
    /// <summary>
    /// Maps a package name to a Hashtable of short type names already resolved through that
    /// package's namespaces.
    /// </summary>
    private Hashtable packagetypes = new Hashtable();
    /// <summary>
    /// Maps a package name to the namespace list returned by PerlNET::_namespaces.
    /// </summary>
    private Hashtable namespaces = new Hashtable();

    /// <summary>
    /// interp is assigned before create runs, so the caller's variable already refers to this
    /// object while native code runs, and it stays set if the constructor later throws.
    /// </summary>
    public Interpreter(ref Interpreter interp, string[] args, bool debug) {
	filename = Assembly.GetCallingAssembly().Location;
	string progname = Environment.GetCommandLineArgs()[0];
	interp = this;
	this.args = args;

	// The presence of --err2out is passed to create by seeding exitstatus with 1 instead of 0.
	int exitstatus = 0;
	if(args != null) {
        foreach(string s in args) {
        if(s == "--err2out")
            exitstatus = 1;
        }
    }

	// perl is assigned only in argv, so creation counts as successful only if create calls argv
	// back; otherwise perl stays 0 and the exception below is thrown.
	create(this, license, debug, filename, progname, null, 0, ref exitstatus);
	Environment.ExitCode = exitstatus;
	// A status of 254 from create ends the process at once with that code instead of returning.
	if(exitstatus == 254)
	    Environment.Exit(exitstatus);
	if(perl == 0)
	    throw new ApplicationException("Couldn't create Perl interpreter");

	// Hooked up only after the checks above pass, so destroy is registered only for an interpreter
	// that was created.
	AppDomain.CurrentDomain.ProcessExit +=
	    new EventHandler(ProcessExit);
    }

    /// <summary>
    /// Destroys the native interpreter and zeroes perl, which makes IsAlive report false
    /// afterwards.
    /// </summary>
    private void ProcessExit(object sender, EventArgs e) {
	lock(this) {
	    destroy(perl);
	    perl = 0;
	}
    }

    private Exception exception(int err) {
	if(err == 0)
	    return null;
	object o = newSV(err).ToObject();
	if(o is Exception)
	    return (Exception)o;
	string msg = o.ToString();
	string inner = "";
	// Singleline lets (.*) span newlines, and being greedy it takes everything before the final "
	// at FILE line N" as the message.
	Match m = Regex.Match(msg, @"^(.*) at ([^\n]+) line (\d+)\.?$", RegexOptions.Singleline);
	if(m.Success) {
	    msg = m.Groups[1].Value;
	    inner = "   at unknown in "+m.Groups[2]+":line "+m.Groups[3];
	}
	return new PerlException(msg, inner);
    }

    /// <summary>
    /// Throws the converted exception when the Perl code fails; the overload below hands it back
    /// through e instead.
    /// </summary>
    public void eval(string cmd) {
	int err;
	eval(perl, cmd, out err);
	if(err != 0) {
	    throw exception(err);
	}
    }

    public void eval(string cmd, out Exception e) {
	int err;
	eval(perl, cmd, out err);
	e = exception(err);
    }

    /// <summary>
    /// The WeakReference goes to native code as a newly allocated GCHandle, the kind of handle
    /// extract_target expects.
    /// </summary>
    public SV newobj(string package, WeakReference weak, bool mixed) {
	return new SV(this, newobj(perl, package, (IntPtr)GCHandle.Alloc(weak), mixed), true);
    }

    public void callvoid(bool method, string sub, out Exception e) {
	int err;
	callvoid(perl, method, sub, out err);
	e = exception(err);
    }

    /// <summary>
    /// Returns null in three cases: the call raised (e is set), it returned nothing (sv is 0), or
    /// the result fails IsDerivedFrom(type). The last two are reported only through debug output. A
    /// mismatched result is disposed here because no caller receives it.
    /// </summary>
    public SV callsv(bool method, string sub, string type, out Exception e) {
	int err;
	int sv = callobj(perl, method, sub, out err);
	e = exception(err);
	if(e != null)
	    return null;
	if(sv == 0) {
	    debug("***ALERT*** Method "+sub+" didn't return an object"+new StackTrace());
	    return null;
	}
	SV sv2 = new SV(this, sv, true);
	if(sv2.IsDerivedFrom(type))
	    return sv2;
	sv2.Dispose();
	debug("***ALERT*** Method "+sub+" didn't return an object of type "+type);
	return null;
    }
	
    /// <summary>
    /// Same call as callsv without the type check; a zero result is returned as null with no alert.
    /// </summary>
    public SV callobj(bool method, string sub, out Exception e) {
	int err;
	int sv = callobj(perl, method, sub, out err);
	e = exception(err);
	if(sv == 0 || e != null)
	    return null;
	return new SV(this, sv, true);
    }

    /// <summary>
    /// Converts a returned value into an array of type t. A value that is not an AV is cast
    /// straight to Array, so it must already be one. An AV is copied element by element with the
    /// converter for t's element type, recursing for nested arrays. For t = int[][], t2 is int[],
    /// so each element is rebuilt by ToArray(int[], ...) before being stored.
    /// </summary>
    private object ToArray(Type t, object o) {
	if(o == null)
	    return null;
	if(o is SV)
	    o = ((SV)o).ToObject();
	if(!(o is AV))
	    return (Array)o;
	AV a = (AV)o;
	int n = a.Count;
	// A negative count yields null rather than an array.
	if(n < 0) return null;
	Type t2 = t.GetElementType();
	Array array = Array.CreateInstance(t2, n);
	ToObject to = t2.IsArray ? null : SV.GetToObjectDelegate(t2);
	// Enum elements also go through convert, which maps strings by name and numbers by value onto
	// t2.
	bool isenum = t2.IsSubclassOf(typeof(Enum));
	for(int i=0;i<n;++i) {
	    object o2;
	    SV sv = a[i];
	    if(t2.IsArray)
		o2 = ToArray(t2, sv.ToObject());
	    else {
		o2 = to(sv);
		if(isenum)
		    o2 = convert(t2, o2);
	    }
	    array.SetValue(o2, i);
	}
	return array;
    }

    /// <summary>
    /// Errors give null with e set. With wantarray, a zero list handle yields an empty array of t's
    /// element type; without it, null. A nonzero handle is wrapped, converted by ToArray and then
    /// disposed.
    /// </summary>
    public object callarray(bool method, string sub, bool wantarray,
	    out Exception e, Type t) {
	int err;
	int list = callarray(perl, method, sub, wantarray, out err);
	e = exception(err);
	if(e != null)
	    return null;
	if(list == 0) {
	    if(wantarray)
		return Array.CreateInstance(t.GetElementType(), 0);
	    else
		return null;
	}
	SV sv = new SV(this, list, true);
	try {
	    return ToArray(t, sv);
	}
	finally {
	    sv?.Dispose();
	}
    }

    /// <summary>
    /// Starts an argument list; arguments are pushed next, then callvoid, callobj, callsv or
    /// callarray runs, as GetType does for PerlNET::_namespaces.
    /// </summary>
    public void pushmark() {
	pushmark(perl);
    }

    public void pushstr(string s) {
	pushstr(perl, s);
    }

    /// <summary>
    /// Picks the native push by exact runtime type, tested in order. null pushes the native null, a
    /// char goes as its code point ('A' as 65), and an SV goes by its Address. Anything else,
    /// including enums and other structs, goes as a newly allocated GCHandle.
    /// </summary>
    public void pushobj(object o) {
	if(o == null)
	    pushnull(perl);
	else if(o is String)
	    pushstr(perl, Convert.ToString(o));
	else if(o is bool)
	    pushBoolean(perl, (bool)o);
	else if(o is char)
	    pushChar(perl, Convert.ToInt32(o));
	else if(o is sbyte)
	    pushSByte(perl, (sbyte)o);
	else if(o is short)
	    pushInt16(perl, (short)o);
	else if(o is int)
	    pushInt32(perl, (int)o);
	else if(o is long)
	    pushInt64(perl, (long)o);
	else if(o is byte)
	    pushByte(perl, (byte)o);
	else if(o is ushort)
	    pushUInt16(perl, (ushort)o);
	else if(o is uint)
	    pushUInt32(perl, (uint)o);
	else if(o is ulong)
	    pushUInt64(perl, (ulong)o);
	else if(o is double)
	    pushDouble(perl, (double)o);
	else if(o is float)
	    pushSingle(perl, (float)o);
	else if(o is decimal)
	    pushDecimal(perl, (decimal)o);
	else if(o is SV)
		pushsv(perl, ((SV)o).Address);
	else
		pushgch(perl, (IntPtr)GCHandle.Alloc(o));
    }

    /// <summary>
    /// A zero value is rejected with a debug trace and an exception instead of being handed to the
    /// native decref.
    /// </summary>
    public void decref(int sv) {
	if(sv == 0) {
	    debug("***ERROR*** Freeing already freed SV"+new StackTrace());
            throw new ApplicationException("Freeing already freed SV");
	}
	decref(perl, sv);
    }

    /// <summary>
    /// The sv_2* wrappers read the int value sv as bool, int, double, string or 64-bit integer
    /// through the current interpreter handle.
    /// </summary>
    public bool sv_2bool(int sv) {
	return sv_2bool_(perl, sv);
    }

    public int sv_2iv(int sv) {
	return sv_2iv_(perl, sv);
    }

    public double sv_2nv(int sv) {
	return sv_2nv_(perl, sv);
    }

    public string sv_2pv(int sv) {
	return sv_2pv_(perl, sv);
    }

    public long sv_2i64(int sv) {
	return sv_2i64_(perl, sv);
    }

    /// <summary>
    /// Uses the two-argument SV constructor, unlike the call sites above that pass true as a third
    /// argument.
    /// </summary>
    public SV newSV(int sv) {
	return new SV(this, sv);
    }

    /// <summary>
    /// Coerces o to type t. A value already of type t is returned unchanged, and an enum source
    /// first becomes its underlying number. An enum target parses strings by name and wraps
    /// numbers, treating null as 0. Other IConvertible values go through Convert.ChangeType, and
    /// anything else is returned as is. Example: convert(typeof(double), "2.5") yields 2.5, while
    /// convert(typeof(DayOfWeek), 1) yields DayOfWeek.Monday.
    /// </summary>
    public static object convert(Type t, object o) {
	if(t.IsInstanceOfType(o))
	    return o;
	if(o is Enum)
	    o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()));
	if(t.IsSubclassOf(typeof(Enum))) {
	    if(o is string)
		return Enum.Parse(t, (string)o);
	    else
		return Enum.ToObject(t, ((o == null) ? 0 : o));
	}
	else if(!t.Equals(o) && o is IConvertible)
	    return Convert.ChangeType(o, t);
	else
	    return o;	    
    }

    /// <summary>
    /// Prepares a return value for native code. null, strings and the listed primitive types pass
    /// through with rt untouched. A char becomes its ushort code with rt set to 1. Every other
    /// value, including enums and other structs, becomes a new GCHandle with rt set to 1.
    /// </summary>
    private object wrap(object o, ref int rt) {
	if(o == null || o is string)
	    return o;
	if(o is ValueType) {
	    if(o is sbyte || o is short || o is int || o is long ||
		    o is byte || o is ushort || o is uint || o is ulong ||
		    o is float || o is double || o is decimal || o is bool)
		return o;
	    if(o is char) {
		rt = 1;
		return Convert.ToUInt16((char)o);
	    }
	}
	rt = 1;
	return (int)(IntPtr)GCHandle.Alloc(o);
    }

    /// <summary>
    /// Applies Perl-style truth to the object behind handle o_. null, numeric zero, false, "" and
    /// "0" are false, as is an empty StringBuilder or one holding "0". An ICollection returns its
    /// Count, so a list of three gives 3, not 1. Other enumerables are true when they yield at
    /// least one item, and any other reference is true. Value types outside the listed ones, such
    /// as enums, throw.
    /// </summary>
    public int boolify(int o_) {
	GCHandle gch = (GCHandle)(IntPtr)o_;
	object o = gch.Target;
	if(o == null)
	    return 0;
	if(o is ValueType) {
	    if(o is bool)
		return (bool)o ? 1 : 0;
	    else if(o is double || o is float)
		return Convert.ToDouble(o) != 0 ? 1 : 0;
	    else if(o is byte || o is short || o is ushort || o is int)
		return Convert.ToInt32(o) != 0 ? 1 : 0;
	    else if(o is uint)
		return ((uint)o) != 0 ? 1 : 0;
	    else if(o is long)
		return ((long)o) != 0 ? 1 : 0;
	    else if(o is ulong)
		return ((ulong)o) != 0 ? 1 : 0;
	    else if(o is decimal)
		return ((decimal)o) != 0 ? 1 : 0;
	    else if(o is char)
		return ((char)o) != 0 ? 1 : 0;
	    else
		throw new ApplicationException("boolify valuetype "+o.GetType()+" not implemented");
	}
	if(o is string) {
	    string s = (string)o;
	    if(s.Length == 0)
		return 0;
	    if(s.Length == 1 && s[0] == '0')
		return 0;
	    return 1;
	}
	if(o is StringBuilder) {
	    StringBuilder sb = (StringBuilder)o;
	    if(sb.Length == 0)
		return 0;
	    if(sb.Length == 1 && sb[0] == '0')
		return 0;
	    return 1;
	}
	if(o is ICollection)
	    return ((ICollection)o).Count;
	if(o is IEnumerable)
	    return ((IEnumerable)o).GetEnumerator().MoveNext() ? 1 : 0;
	return 1;
    }

    /// <summary>
    /// Callback form: an exception becomes a handle in e and the result is 0.
    /// </summary>
    public int boolify(int o_, ref int e) {
	try {
	    return boolify(o_);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
	return 0;
    }

    /// <summary>
    /// Converts the target through convert; a null target or one convert cannot turn into a double
    /// ends in an exception, which is reported through e with 0 returned.
    /// </summary>
    public double numify(int o_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    return (double)convert(typeof(double), o);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
	return 0;
    }

    /// <summary>
    /// Returns the target's ToString; a null target throws inside the try, so e is set and null is
    /// returned.
    /// </summary>
    public string stringify(int o_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    return o.ToString();
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
	return null;
    }

    /// <summary>
    /// Resolves a type name in the context of the package given by x and returns the Type object
    /// itself through wrap, so it comes back as a handle with rt set to 1.
    /// </summary>
    public object @typeof(int x, int klass_, ref int e, ref int rt) {
	try {
	    return wrap(GetType(x, klass_), ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Resolution order: the global cache, then a scan of every loaded assembly for the exact name.
    /// For a name without a dot, the per-package cache follows, then each namespace listed for the
    /// package, prefixed in turn. Example: for klass "Form" with namespaces
    /// "System.Windows.Forms|System", "System.Windows.Forms.Form" is tried in all assemblies before
    /// "System.Form".
    /// </summary>
    private Type GetType(int x, string klass) {
	Type t = (Type)globaltypes[klass];
	if(t != null) return t;
	// Contains tells a cached miss (key stored with null) from a name never seen, so the assembly
	// scan runs at most once per name.
	if(!globaltypes.Contains(klass)) {
	    foreach(Assembly ass in AppDomain.CurrentDomain.GetAssemblies()) {
		t = ass.GetType(klass, false, false);
		if(t != null) {
		    globaltypes[klass] = t;
		    return t;
		}
	    }
	    globaltypes[klass] = null;
	}
	if(klass.IndexOf('.') < 0) {
	    // x is converted to a string to name the package whose namespaces apply.
	    string package = (string)newSV(x);
	    Hashtable ht = (Hashtable)packagetypes[package];
	    if(ht != null) {
		t = (Type)ht[klass];
		if(t != null) return t;
	    }
	    string[] namespaces = (string[])this.namespaces[package];
	    // Only a non-empty result is stored; an empty one leaves the package uncached, so
	    // PerlNET::_namespaces is called again on the next lookup.
	    if(namespaces == null && !this.namespaces.Contains(package)) {
		// Passes x as the single argument; the namespace list comes back as one '|'-separated
		// string.
		pushmark(perl);
		pushsv(perl, x);
		Exception e;
		using(SV sv = this.callobj(false, "PerlNET::_namespaces", out e)) {
		    if(e != null)
			throw e;
		    string n = sv.ToString();
		    if(n != null && n.Length > 0)
			this.namespaces[package] = namespaces =
			    n.Split('|');
		}
	    }
	    if(namespaces != null)
		foreach(string ns in namespaces) {
		    string tn = ns+"."+klass;
		    foreach(Assembly ass in AppDomain.CurrentDomain.GetAssemblies()) {
			t = ass.GetType(tn, false, false);
			if(t != null) {
			    if(ht == null)
				packagetypes[package] = ht = new Hashtable();
			    ht[klass] = t;
			    return t;
			}
		    }
		}
	}
	// Also reached for dotted names missing from every assembly, since only names without a dot
	// get the namespace search.
	throw new ApplicationException("Can't locate type "+klass);
    }

    private Type GetType(int x, int klass_) {
	return GetType(x, (string)newSV(klass_));
    }

    /// <summary>
    /// Builds a signature such as "(System.Int32, System.String)" for error messages.
    /// </summary>
    private string param_list(Type[] types) {
	string list = "";
	foreach(Type t in types) {
	    if(list.Length > 0)
		list += ", ";
	    list += t.FullName;
	}
	return "("+list+")";
    }

    /// <summary>
    /// Unpacks a native array reference into call arguments plus the matching Type array used to
    /// pick an overload. When GetNullType gives a type, the argument is passed as null but that
    /// type still drives overload selection. A plain null argument is typed as Object.
    /// </summary>
    private object[] objects_from_av(int args_, out Type[] types) {
	AV av = (AV)newSV(args_).RV;
	object[] o = new object[av.Count];
	types = new Type[av.Count];
	for(int i=0;i<o.Length;++i) {
	    SV sv = av[i];
	    types[i] = sv.GetNullType();
	    if(types[i] == null) {
		o[i] = sv.ToObject();
		types[i] = (o[i]==null) ? typeof(Object) : o[i].GetType();
	    }
	    else
		o[i] = null;
	}
	return o;
    }

    /// <summary>
    /// Looks up a constructor whose parameter types match the argument types. Exceptions thrown
    /// inside it are unwrapped from TargetInvocationException so the inner one reaches e. When none
    /// matches and t is a delegate type, the delegate is built from args[0] as target and args[1]
    /// as method name. Otherwise e gets an error naming the signature, for example "No constructor
    /// for Foo(System.String) found".
    /// </summary>
    public object ctor(int x, int klass_, int args_, ref int e, ref int rt) {
	try {
	    string klass = (string)newSV(klass_);
	    Type t = GetType(x, klass);
	    Type[] types;
	    object[] args = objects_from_av(args_, out types);
	    ConstructorInfo ci = t.GetConstructor(types);
	    if(ci != null) {
		try {
		    return wrap(ci.Invoke(args), ref rt);
		}
		catch(TargetInvocationException tie) {
		    e = (int)(IntPtr)GCHandle.Alloc(tie.InnerException);
		    return null;
		}
	    }
	    else if(t.IsSubclassOf(typeof(Delegate))) {
		string meth = (string)args[1];
		return wrap(Delegate.CreateDelegate(t, args[0], meth), ref rt);
	    }
	    else {
		klass += param_list(types);
		e = (int)(IntPtr)GCHandle.Alloc(new ApplicationException("No constructor for "+klass+" found"));
	    }
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
	return null;
    }

    /// <summary>
    /// Shared by both call overloads and call_static. A null o selects static members, otherwise
    /// instance members, public or not. A method must match the argument types. With no match and
    /// no arguments, a property and then a field of that name are read, so a parameterless call
    /// acts as a getter. Anything else reports the signature, e.g. "Can't locate public static
    /// method Parse(System.Int32) for System.Int32".
    /// </summary>
    private object call(object o, Type t, int method_, int args_, ref int e, ref int rt) {
	try {
	    string method = (string)newSV(method_);
	    Type[] types;
	    object[] args = objects_from_av(args_, out types);
	    BindingFlags bf = (BindingFlags.Public | BindingFlags.NonPublic);
	    bf |= (o == null) ? BindingFlags.Static : BindingFlags.Instance;
	    MethodInfo mi = t.GetMethod(method, bf, null, types, null);
	    if(mi != null) {
		try {
		    return wrap(mi.Invoke(o, args), ref rt);
		}
		catch(TargetInvocationException tie) {
		    e = (int)(IntPtr)GCHandle.Alloc(tie.InnerException);
		    return null;
		}
	    }
	    if(args == null || args.Length == 0) {
		PropertyInfo pi = t.GetProperty(method, bf);
		if(pi != null)
		    return wrap(pi.GetValue(o, null), ref rt);
		FieldInfo fi = t.GetField(method, bf);
		if(fi != null)
		    return wrap(fi.GetValue(o), ref rt);
	    }
	    method += param_list(types);
	    string s = (o == null) ? "static " : "";
	    e = (int)(IntPtr)GCHandle.Alloc(new ApplicationException("Can't locate public "+s+"method "+method+" for "+t.FullName));
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
	return null;
    }

    /// <summary>
    /// Resolves klass_ through the package in x and dispatches to the static branch of call.
    /// </summary>
    public object call_static(int x, int klass_, int method_, int args_, ref int e,
	    ref int rt) {
	try {
	    Type t = GetType(x, klass_);
	    return call(null, t, method_, args_, ref e, ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Parses name_ as a member name of the resolved enum type; an unknown name throws and is
    /// reported through e. The value returns as a handle, since wrap does not pass enums through.
    /// </summary>
    public object enum_value(int x, int klass_, int name_, ref int e, ref int rt) {
	try {
	    Type t = GetType(x, klass_);
	    return wrap(Enum.Parse(t, (string)newSV(name_)), ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Dispatches on the runtime type of the object behind o_.
    /// </summary>
    public object call(int x, int o_, int method_, int args_, ref int e,
	    ref int rt) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    return call(o, o.GetType(), method_, args_, ref e, ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Reads a property first and then a field of that name, static when o is null; a missing
    /// member is reported through e with null returned.
    /// </summary>
    private object prop_fetch(object o, Type t, string prop_name, ref int e, ref int rt) {
	try {
	    BindingFlags bf = (BindingFlags.Public | BindingFlags.NonPublic);
	    bf |= (o == null) ? BindingFlags.Static : BindingFlags.Instance;
	    PropertyInfo pi = t.GetProperty(prop_name, bf);
	    if(pi != null)
		return wrap(pi.GetValue(o, null), ref rt);
	    FieldInfo fi = t.GetField(prop_name, bf);
	    if(fi != null)
		return wrap(fi.GetValue(o), ref rt);
	    e = (int)(IntPtr)GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+t.FullName));
	    return null;
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    public object prop_fetch(int o_, int prop_name_, ref int e, ref int rt) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    return prop_fetch(o, o.GetType(), (string)newSV(prop_name_), ref e, ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    public object prop_fetch_static(int x, int klass_, int prop_name_, ref int e, ref int rt) {
	try {
	    Type t = GetType(x, klass_);
	    return prop_fetch(null, t, (string)newSV(prop_name_), ref e, ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Converts the incoming value with the converter for the member's declared type and then
    /// through convert before setting it; properties take precedence over fields.
    /// </summary>
    private void prop_store(object o, Type t, string prop_name, int value_, ref int e) {
	try {
	    SV value = newSV(value_);
	    BindingFlags bf = (BindingFlags.Public | BindingFlags.NonPublic);
	    bf |= (o == null) ? BindingFlags.Static : BindingFlags.Instance;
	    PropertyInfo pi = t.GetProperty(prop_name, bf);
	    if(pi != null) {
		ToObject to = SV.GetToObjectDelegate(pi.PropertyType);
		pi.SetValue(o, convert(pi.PropertyType, to(value)), null);
		return;
	    }
	    FieldInfo fi = t.GetField(prop_name, bf);
	    if(fi != null) {
		ToObject to = SV.GetToObjectDelegate(fi.FieldType);
		fi.SetValue(o, convert(fi.FieldType, to(value)));
		return;
	    }
	    e = (int)(IntPtr)GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+t.FullName));
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }

    public void prop_store(int o_, int prop_name_, int value_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    prop_store(o, o.GetType(), (string)newSV(prop_name_), value_, ref e);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }

    public void prop_store_static(int x, int klass_, int prop_name_, int value_, ref int e) {
	try {
	    Type t = GetType(x, klass_);
	    prop_store(null, t, (string)newSV(prop_name_), value_, ref e);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }

    /// <summary>
    /// Picks the first default member that is a property with exactly one index parameter, such as
    /// the Item indexer of List&lt;T&gt;; objects without one throw.
    /// </summary>
    private PropertyInfo GetIndexer(object o) {
	MemberInfo[] mi = o.GetType().GetDefaultMembers();
	foreach(MemberInfo mi2 in mi) {
	    if(!(mi2 is PropertyInfo))
		continue;
	    ParameterInfo[] pi = ((PropertyInfo)mi2).GetIndexParameters();
	    if(pi.Length == 1)
		return (PropertyInfo)mi2;
	}
	throw new ApplicationException("Can't locate indexer for "+o.GetType().FullName);
    }

    /// <summary>
    /// Returns Count for an ICollection; otherwise reads a Length property or field by reflection
    /// and casts it to int.
    /// </summary>
    public int array_fetchsize(int o_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    if(o is ICollection)
		return ((ICollection)o).Count;
	    int rt = 0;
	    return (int)prop_fetch(o, o.GetType(), "Length", ref e, ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return 0;
	}
    }

    /// <summary>
    /// Arrays are read with Array.GetValue(i), which throws for multi-dimensional arrays; other
    /// objects go through their single-argument indexer with i boxed as int.
    /// </summary>
    public object array_fetch(int o_, int i, ref int e, ref int rt) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    if(o is Array)
		return wrap(((Array)o).GetValue(i), ref rt);
	    PropertyInfo pi = GetIndexer(o);
	    return wrap(pi.GetValue(o, new object[]{i}), ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	    return null;
	}
    }

    /// <summary>
    /// Array elements are converted with the converter for the element type only, while the indexer
    /// path also passes the value through convert for the indexer's property type.
    /// </summary>
    public void array_store(int o_, int i, int v_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    SV item = newSV(v_);
	    if(o is Array) {
		Array a = (Array)o;
		ToObject to = SV.GetToObjectDelegate(
		    o.GetType().GetElementType());
		a.SetValue(to(item), i);
		return;
	    }
	    PropertyInfo pi = GetIndexer(o);
	    ToObject to2 = SV.GetToObjectDelegate(pi.PropertyType);
	    pi.SetValue(o, convert(pi.PropertyType, to2(item)),
		    new object[]{i});
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }

    /// <summary>
    /// Flattens the target into an Array or ArrayList. Arrays and ArrayLists are returned as is,
    /// other collections are copied, other enumerables are drained into a new ArrayList, and any
    /// other object becomes a one-element array. A Hashtable, for instance, turns into an ArrayList
    /// of DictionaryEntry items.
    /// </summary>
    public object enumeration(int o_, ref int e, ref int rt) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    object o = gch.Target;
	    if(o is Array || o is ArrayList)
		return wrap(o, ref rt);
	    if(o is ICollection)
		return wrap(new ArrayList((ICollection)o), ref rt);
	    if(o is IEnumerable) {
		ArrayList a = new ArrayList();
		System.Collections.IEnumerator ie = ((IEnumerable)o).GetEnumerator();
		while(ie.MoveNext()) {
		    a.Add(ie.Current);
		}
		return wrap(a, ref rt);
	    }
	    return wrap(new object[] {o} , ref rt);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
	return null;
    }

    /// <summary>
    /// Frees the handle o_; an invalid handle throws and is reported through e.
    /// </summary>
    public void gch_free(int o_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    gch.Free();
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }

    /// <summary>
    /// Expects a handle to a WeakReference, such as the one newobj passes on, and frees it. A live
    /// target comes back as a new strong handle, while a collected one gives 0.
    /// </summary>
    public int extract_target(int o_, ref int e) {
	try {
	    GCHandle gch = (GCHandle)(IntPtr)o_;
	    WeakReference wr = (WeakReference)gch.Target;
	    gch.Free();
	    if(wr.IsAlive)
		return (int)(IntPtr)GCHandle.Alloc(wr.Target);
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
	return 0;
    }

    /// <summary>
    /// The only place perl is assigned: the first call adopts the native handle, and later calls
    /// keep the existing one. The constructor's args return through wrap, so a non-null array comes
    /// back as a handle with rt 1 and null stays null.
    /// </summary>
    public object argv(int perl, ref int rt) {
	if(this.perl == 0)
	    this.perl = perl;
	return wrap(args, ref rt);
    }

    /// <summary>
    /// Calls Dump on the value behind ptr; failures are reported through e.
    /// </summary>
    public void svdump(int ptr, ref int e) {
	try {
	    newSV(ptr).Dump();
	}
	catch(Exception e2) {
	    e = (int)(IntPtr)GCHandle.Alloc(e2);
	}
    }
}

}
