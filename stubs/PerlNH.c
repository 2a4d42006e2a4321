/* Stand-in for PerlNH, the native half of the Perl/.NET bridge, which can't be had: it embeds
 * Debian's libperl and serves the DllImports of Interpreter.cs, SV.cs and AV.cs.  Perl code
 * reaches .NET through the package PerlNET defined below, which calls back into the
 * IInterpreter handed to create.  It also serves kernel32's OutputDebugString on Linux.
 * Perl interpreters and SVs cross to .NET as small ints, indexes into the tables below. */
#define PERL_NO_GET_CONTEXT
#include <EXTERN.h>
#include <perl.h>
#include <XSUB.h>
#include <stdint.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;		/* UTF-16, its byte length in the 4 bytes before it */
typedef struct { uint16_t vt, reserved[3]; union { int8_t i1; uint8_t ui1; int16_t i2, b;
	uint16_t ui2; int32_t i4; uint32_t ui4; int64_t i8; uint64_t ui8; float r4; double r8;
	BSTR bstr; void *p[2]; } u; } VARIANT;
typedef struct { uint16_t reserved; uint8_t scale, sign; uint32_t hi; uint64_t lo; } DECIMAL;
enum { VT_I2 = 2, VT_I4, VT_R4, VT_R8, VT_BSTR = 8, VT_BOOL = 11, VT_I1 = 16, VT_UI1, VT_UI2,
	VT_UI4, VT_I8, VT_UI8 };

/* IInterpreter as Mono hands it: IUnknown, then the interface's methods in declaration order */
typedef struct IInterpreter IInterpreter;
struct IInterpreter { struct {
	void *QueryInterface;
	uint32_t (*AddRef)(IInterpreter *);
	uint32_t (*Release)(IInterpreter *);
	HRESULT (*argv)(IInterpreter *, int perl, int *rt, VARIANT *r);
	HRESULT (*ctor)(IInterpreter *, int x, int klass, int args, int *e, int *rt, VARIANT *r);
	HRESULT (*call)(IInterpreter *, int x, int o, int method, int args, int *e, int *rt, VARIANT *r);
	HRESULT (*call_static)(IInterpreter *, int x, int klass, int method, int args, int *e, int *rt, VARIANT *r);
	HRESULT (*prop_fetch)(IInterpreter *, int o, int name, int *e, int *rt, VARIANT *r);
	HRESULT (*prop_fetch_static)(IInterpreter *, int x, int klass, int name, int *e, int *rt, VARIANT *r);
	HRESULT (*prop_store)(IInterpreter *, int o, int name, int value, int *e);
	HRESULT (*prop_store_static)(IInterpreter *, int x, int klass, int name, int value, int *e);
	HRESULT (*array_fetchsize)(IInterpreter *, int o, int *e, int *r);
	HRESULT (*array_fetch)(IInterpreter *, int o, int i, int *e, int *rt, VARIANT *r);
	HRESULT (*array_store)(IInterpreter *, int o, int i, int v, int *e);
	HRESULT (*enumeration)(IInterpreter *, int o, int *e, int *rt, VARIANT *r);
	HRESULT (*enum_value)(IInterpreter *, int x, int klass, int name, int *e, int *rt, VARIANT *r);
	HRESULT (*typeof_)(IInterpreter *, int x, int klass, int *e, int *rt, VARIANT *r);
	HRESULT (*boolify)(IInterpreter *, int o, int *e, int *r);
	HRESULT (*numify)(IInterpreter *, int o, int *e, double *r);
	HRESULT (*stringify)(IInterpreter *, int o, int *e, BSTR *r);
	HRESULT (*gch_free)(IInterpreter *, int o, int *e);
	HRESULT (*extract_target)(IInterpreter *, int o, int *e, int *r);
	HRESULT (*svdump)(IInterpreter *, int sv, int *e);
} *v; };

/* interpreters: handle i is perls[i] */
#define MAXPERLS 64
static struct { PerlInterpreter *perl; IInterpreter *it; } perls[MAXPERLS];
#define ENTER_PERL(h) PerlInterpreter *my_perl = perls[h].perl; PERL_SET_CONTEXT(my_perl)

/* SVs: handle h is tab[h].  An owned slot holds a reference count; a borrowed one (an element
 * or referent) lives in the child list of the slot it was taken from, and goes with it. */
static struct slot { SV *sv; PerlInterpreter *perl; int owned, child, next; } *tab;
static int ntab, nalloc, freeslots;
#define ENTER_SV(h) PerlInterpreter *my_perl = tab[h].perl; SV *sv = tab[h].sv; PERL_SET_CONTEXT(my_perl)

static int hnew(pTHX_ SV *sv, int owned) {
	int h = freeslots;
	if (h)
		freeslots = tab[h].next;
	else {
		if (ntab + 1 >= nalloc)
			tab = realloc(tab, (nalloc = nalloc * 2 + 64) * sizeof *tab);
		h = ++ntab;
	}
	tab[h].sv = sv;
	tab[h].perl = my_perl;
	tab[h].owned = owned;
	tab[h].child = tab[h].next = 0;
	return h;
}

static int hborrow(int parent, SV *sv) {
	PerlInterpreter *my_perl = tab[parent].perl;
	int h = hnew(aTHX_ sv, 0);
	tab[h].next = tab[parent].child;
	tab[parent].child = h;
	return h;
}

static void hfree(int h) {
	int c, next;
	for (c = tab[h].child; c; c = next) {
		next = tab[c].next;
		hfree(c);
	}
	if (tab[h].owned && tab[h].perl) {
		PerlInterpreter *my_perl = tab[h].perl;
		PERL_SET_CONTEXT(my_perl);
		SvREFCNT_dec(tab[h].sv);
	}
	tab[h].sv = NULL;
	tab[h].next = freeslots;
	freeslots = h;
}

static SV *from_utf16(pTHX_ const uint16_t *s, size_t n) {
	U8 *buf = malloc(3 * n + 1), *d = buf;
	size_t i;
	for (i = 0; i < n; i++) {
		UV c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		d = uvchr_to_utf8(d, c);
	}
	SV *sv = newSVpvn_flags((char *)buf, d - buf, SVf_UTF8);
	free(buf);
	return sv;
}

static SV *from_bstr(pTHX_ BSTR b) {
	if (!b)
		return newSV(0);
	SV *sv = from_utf16(aTHX_ b, ((uint32_t *)b)[-1] / 2);
	free((char *)b - 4);
	return sv;
}

static BSTR to_bstr(pTHX_ SV *sv) {
	STRLEN len;
	const U8 *s = (const U8 *)SvPV(sv, len), *end = s + len;
	int utf8 = SvUTF8(sv);
	char *mem = malloc(4 + 2 * len + 2);
	uint16_t *d = (uint16_t *)(mem + 4), *b = d;
	while (s < end) {
		STRLEN l;
		UV c = utf8 ? utf8_to_uvchr_buf(s, end, &l) : (l = 1, *s);
		s += l ? l : 1;
		if (c >= 0x10000) {
			*d++ = 0xD800 + ((c - 0x10000) >> 10);
			c = 0xDC00 + (c & 0x3FF);
		}
		*d++ = c;
	}
	*d = 0;
	*(uint32_t *)mem = (d - b) * 2;
	return b;
}

/* a .NET object in Perl: a PerlNET::Object owning one GCHandle */
static SV *wrapper(pTHX_ int gch) {
	return sv_bless(newRV_noinc(newSViv(gch)), gv_stashpv("PerlNET::Object", GV_ADD));
}

static SV *from_variant(pTHX_ VARIANT *v, int rt) {
	if (rt == 1 && v->vt == VT_I4)
		return wrapper(aTHX_ v->u.i4);
	if (rt == 1 && v->vt == VT_UI2)
		return from_utf16(aTHX_ &v->u.ui2, 1);
	switch (v->vt) {
	case VT_I1: return newSViv(v->u.i1);
	case VT_UI1: return newSViv(v->u.ui1);
	case VT_I2: return newSViv(v->u.i2);
	case VT_UI2: return newSViv(v->u.ui2);
	case VT_I4: return newSViv(v->u.i4);
	case VT_UI4: return newSVuv(v->u.ui4);
	case VT_I8: return newSViv(v->u.i8);
	case VT_UI8: return newSVuv(v->u.ui8);
	case VT_R4: return newSVnv(v->u.r4);
	case VT_R8: return newSVnv(v->u.r8);
	case VT_BOOL: return newSVsv(v->u.b ? &PL_sv_yes : &PL_sv_no);
	case VT_BSTR: return from_bstr(aTHX_ v->u.bstr);
	}
	return newSV(0);
}

static IInterpreter *it_of(pTHX) {
	int i;
	for (i = 1; i < MAXPERLS; i++)
		if (perls[i].perl == my_perl)
			return perls[i].it;
	return NULL;
}

/* PerlNET::_<callback>(args): h an argument passed as an SV handle, i as an int */
static const char *const callbacks[][2] = {
	{ "ctor", "hhh" }, { "call", "hihh" }, { "call_static", "hhhh" }, { "prop_fetch", "ih" },
	{ "prop_fetch_static", "hhh" }, { "prop_store", "ihh" }, { "prop_store_static", "hhhh" },
	{ "array_fetchsize", "i" }, { "array_fetch", "ii" }, { "array_store", "iih" },
	{ "enumeration", "i" }, { "enum_value", "hhh" }, { "typeof", "hh" }, { "boolify", "i" },
	{ "numify", "i" }, { "stringify", "i" }, { "gch_free", "i" }, { "extract_target", "i" },
	{ "svdump", "h" },
};

static XS(callback) {
	dXSARGS;
	int n = CvXSUBANY(cv).any_i32, a[4] = { 0 }, e = 0, rt = 0, ri = 0, i;
	const char *sig = callbacks[n][1];
	double rd = 0;
	BSTR rs = NULL;
	VARIANT v = { 0 };
	HRESULT hr;
	IInterpreter *it = it_of(aTHX);
	SV *result = NULL;
	if (items != (int)strlen(sig))
		croak("Usage: PerlNET::_%s(%d arguments)", callbacks[n][0], (int)strlen(sig));
	for (i = 0; sig[i]; i++)
		a[i] = sig[i] == 'h' ? hnew(aTHX_ SvREFCNT_inc(ST(i)), 1) : (int)SvIV(ST(i));
	switch (n) {
	case 0: hr = it->v->ctor(it, a[0], a[1], a[2], &e, &rt, &v); break;
	case 1: hr = it->v->call(it, a[0], a[1], a[2], a[3], &e, &rt, &v); break;
	case 2: hr = it->v->call_static(it, a[0], a[1], a[2], a[3], &e, &rt, &v); break;
	case 3: hr = it->v->prop_fetch(it, a[0], a[1], &e, &rt, &v); break;
	case 4: hr = it->v->prop_fetch_static(it, a[0], a[1], a[2], &e, &rt, &v); break;
	case 5: hr = it->v->prop_store(it, a[0], a[1], a[2], &e); break;
	case 6: hr = it->v->prop_store_static(it, a[0], a[1], a[2], a[3], &e); break;
	case 7: hr = it->v->array_fetchsize(it, a[0], &e, &ri); result = newSViv(ri); break;
	case 8: hr = it->v->array_fetch(it, a[0], a[1], &e, &rt, &v); break;
	case 9: hr = it->v->array_store(it, a[0], a[1], a[2], &e); break;
	case 10: hr = it->v->enumeration(it, a[0], &e, &rt, &v); break;
	case 11: hr = it->v->enum_value(it, a[0], a[1], a[2], &e, &rt, &v); break;
	case 12: hr = it->v->typeof_(it, a[0], a[1], &e, &rt, &v); break;
	case 13: hr = it->v->boolify(it, a[0], &e, &ri); result = newSViv(ri); break;
	case 14: hr = it->v->numify(it, a[0], &e, &rd); result = newSVnv(rd); break;
	case 15: hr = it->v->stringify(it, a[0], &e, &rs); result = from_bstr(aTHX_ rs); break;
	case 16: hr = it->v->gch_free(it, a[0], &e); break;
	case 17: hr = it->v->extract_target(it, a[0], &e, &ri); result = ri ? wrapper(aTHX_ ri) : newSV(0); break;
	default: hr = it->v->svdump(it, a[0], &e); break;
	}
	for (i = 0; sig[i]; i++)
		if (sig[i] == 'h')
			hfree(a[i]);
	if (!result)
		result = from_variant(aTHX_ &v, rt);
	if (e) {
		SvREFCNT_dec(result);
		croak_sv(sv_2mortal(wrapper(aTHX_ e)));
	}
	if (hr < 0) {
		SvREFCNT_dec(result);
		croak("PerlNET::_%s failed (0x%x)", callbacks[n][0], (unsigned)hr);
	}
	ST(0) = sv_2mortal(result);
	XSRETURN(1);
}

/* PerlNET, the Perl side of .NET objects, defined when Perl starts */
static const char perlnet[] =
	"package namespace; $INC{'namespace.pm'} = 1;\n"
	"sub import { shift; push @{$PerlNET::namespaces{caller()}}, @_ }\n"
	"package PerlNET;\n"
	"sub _namespaces { join '|', @{$namespaces{$_[0]} || []} }\n"
	"sub new { my $class = shift; _ctor(scalar caller, $class, [@_]) }\n"
	"sub call { my ($class, $method) = splice @_, 0, 2; _call_static(scalar caller, $class, $method, [@_]) }\n"
	"sub get { my ($o, $name) = @_; ref $o ? _prop_fetch($$o, $name) : _prop_fetch_static(scalar caller, $o, $name) }\n"
	"sub set { my ($o, $name, $v) = @_; ref $o ? _prop_store($$o, $name, $v) : _prop_store_static(scalar caller, $o, $name, $v) }\n"
	"sub in { @{_enumeration(${$_[0]})} }\n"
	"sub enum { _enum_value(scalar caller, @_) }\n"
	"sub typeof { _typeof(scalar caller, $_[0]) }\n"
	"sub null { bless [$_[0]], 'PerlNET::Null' }\n"
	"sub target { $_[0]{'PerlNET::target'} //= _extract_target(delete $_[0]{'PerlNET::weak'}) }\n"
	"sub dump { _svdump($_[0]) }\n"
	"package PerlNET::Object;\n"
	"use overload '\"\"' => sub { PerlNET::_stringify(${$_[0]}) }, '0+' => sub { PerlNET::_numify(${$_[0]}) },\n"
	"  'bool' => sub { PerlNET::_boolify(${$_[0]}) }, '@{}' => sub { tie my @a, 'PerlNET::Array', $_[0]; \\@a },\n"
	"  fallback => 1;\n"
	"sub AUTOLOAD { my $o = shift; (my $m = our $AUTOLOAD) =~ s/.*:://; PerlNET::_call(scalar caller, $$o, $m, [@_]) }\n"
	"sub DESTROY { PerlNET::_gch_free(${$_[0]}) }\n"
	"package PerlNET::Array;\n"
	"sub TIEARRAY { bless [$_[1]] }\n"
	"sub FETCHSIZE { PerlNET::_array_fetchsize(${$_[0][0]}) }\n"
	"sub FETCH { PerlNET::_array_fetch(${$_[0][0]}, $_[1]) }\n"
	"sub STORE { PerlNET::_array_store(${$_[0][0]}, $_[1], $_[2]) }\n";

EXTERN_C void boot_DynaLoader(pTHX_ CV *cv);

static void xs_init(pTHX) {
	char name[64];
	int i;
	newXS("DynaLoader::boot_DynaLoader", boot_DynaLoader, __FILE__);
	for (i = 0; i < (int)(sizeof callbacks / sizeof *callbacks); i++) {
		snprintf(name, sizeof name, "PerlNET::_%s", callbacks[i][0]);
		CvXSUBANY(newXS(name, callback, __FILE__)).any_i32 = i;
	}
}

int create(IInterpreter *it, const char *license, int debug, const char *filename,
		const char *progname, const char *check, int paperl, int *exitstatus) {
	static int sys_init;
	int h, err2out = *exitstatus == 1, rt = 0, e = 0, n = 0, i;
	char *args[] = { (char *)(progname ? progname : "perl"), "-e", (char *)perlnet };
	VARIANT v = { 0 };
	if (!sys_init++) {
		int argc = 0;
		char **argv = NULL, **env = NULL;
		PERL_SYS_INIT3(&argc, &argv, &env);
	}
	for (h = 1; h < MAXPERLS && perls[h].perl; h++)
		;
	if (h == MAXPERLS)
		return 0;
	PerlInterpreter *my_perl = perl_alloc();
	PERL_SET_CONTEXT(my_perl);
	perl_construct(my_perl);
	PL_exit_flags |= PERL_EXIT_DESTRUCT_END;
	perls[h].perl = my_perl;
	perls[h].it = it;
	it->v->AddRef(it);
	*exitstatus = perl_parse(my_perl, xs_init, 3, args, NULL);
	if (!*exitstatus)
		*exitstatus = perl_run(my_perl);
	if (err2out)
		eval_pv("open STDERR, '>&STDOUT'", FALSE);
	/* argv hands over this handle, and the args as a wrapped string[] (or nothing) */
	it->v->argv(it, h, &rt, &v);
	if (rt == 1 && v.vt == VT_I4) {
		AV *argv = get_av("ARGV", GV_ADD);
		it->v->array_fetchsize(it, v.u.i4, &e, &n);
		for (i = 0; i < n; i++) {
			VARIANT s = { 0 };
			it->v->array_fetch(it, v.u.i4, i, &e, &rt, &s);
			av_push(argv, from_variant(aTHX_ &s, 0));
		}
		it->v->gch_free(it, v.u.i4, &e);
	}
	return h;
}

void destroy(int perl) {
	ENTER_PERL(perl);
	int h;
	if (!my_perl)
		return;
	perl_destruct(my_perl);
	perl_free(my_perl);
	for (h = 1; h <= ntab; h++)
		if (tab[h].perl == my_perl)
			tab[h].perl = NULL;
	perls[perl].it->v->Release(perls[perl].it);
	perls[perl].perl = NULL;
}

static int error(pTHX) {
	return SvROK(ERRSV) || SvTRUE(ERRSV) ? hnew(aTHX_ newSVsv(ERRSV), 1) : 0;
}

void eval(int perl, const char *cmd, int *err) {
	ENTER_PERL(perl);
	ENTER;
	SAVETMPS;
	eval_pv(cmd, FALSE);
	*err = error(aTHX);
	FREETMPS;
	LEAVE;
}

int newobj(int perl, const char *package, intptr_t weak, int mixed) {
	ENTER_PERL(perl);
	HV *hv = newHV();
	hv_stores(hv, "PerlNET::weak", newSViv(weak));
	return hnew(aTHX_ sv_bless(newRV_noinc((SV *)hv), gv_stashpv(package, GV_ADD)), 1);
}

/* calls sub with the arguments pushed since pushmark; the results are left in list */
static int call(pTHX_ int method, const char *sub, I32 flags, int *err, AV *list) {
	dSP;
	SV **p;
	int n, i;
	for (p = PL_stack_base + TOPMARK + 1; p <= SP; p++)
		sv_2mortal(*p);
	n = method ? call_method(sub, flags | G_EVAL) : call_pv(sub, flags | G_EVAL);
	SPAGAIN;
	for (i = 0; i < n; i++)
		av_store(list, n - 1 - i, newSVsv(POPs));
	PUTBACK;
	*err = error(aTHX);
	return *err ? 0 : n;
}

void callvoid(int perl, int method, const char *sub, int *err) {
	ENTER_PERL(perl);
	AV *list = newAV();
	ENTER;
	SAVETMPS;
	call(aTHX_ method, sub, G_VOID, err, list);
	FREETMPS;
	LEAVE;
	SvREFCNT_dec(list);
}

int callarray(int perl, int method, const char *sub, int wantarray, int *err) {
	ENTER_PERL(perl);
	AV *list = newAV();
	SV *r = NULL;
	ENTER;
	SAVETMPS;
	if (call(aTHX_ method, sub, wantarray ? G_LIST : G_SCALAR, err, list)) {
		if (wantarray)
			r = newRV_inc((SV *)list);
		else if (SvOK(AvARRAY(list)[0]))
			r = SvREFCNT_inc(AvARRAY(list)[0]);
	}
	FREETMPS;
	LEAVE;
	SvREFCNT_dec(list);
	return r ? hnew(aTHX_ r, 1) : 0;
}

int callobj(int perl, int method, const char *sub, int *err) {
	return callarray(perl, method, sub, 0, err);
}

static void push(pTHX_ SV *sv) {
	dSP;
	XPUSHs(sv);
	PUTBACK;
}

void pushmark(int perl) {
	ENTER_PERL(perl);
	dSP;
	PUSHMARK(SP);
	PUTBACK;
}

void pushstr(int perl, BSTR s) { ENTER_PERL(perl); push(aTHX_ from_utf16(aTHX_ s, s ? ((uint32_t *)s)[-1] / 2 : 0)); }
void pushgch(int perl, intptr_t gch) { ENTER_PERL(perl); push(aTHX_ wrapper(aTHX_ gch)); }
void pushsv(int perl, int sv) { ENTER_PERL(perl); push(aTHX_ SvREFCNT_inc(tab[sv].sv)); }
void pushnull(int perl) { ENTER_PERL(perl); push(aTHX_ newSV(0)); }
void pushBoolean(int perl, int b) { ENTER_PERL(perl); push(aTHX_ newSVsv(b ? &PL_sv_yes : &PL_sv_no)); }
void pushChar(int perl, int ch) { ENTER_PERL(perl); uint16_t c = ch; push(aTHX_ from_utf16(aTHX_ &c, 1)); }
void pushDouble(int perl, double d) { ENTER_PERL(perl); push(aTHX_ newSVnv(d)); }
void pushSingle(int perl, float f) { ENTER_PERL(perl); push(aTHX_ newSVnv(f)); }
void pushSByte(int perl, int8_t i) { ENTER_PERL(perl); push(aTHX_ newSViv(i)); }
void pushInt16(int perl, int16_t i) { ENTER_PERL(perl); push(aTHX_ newSViv(i)); }
void pushInt32(int perl, int32_t i) { ENTER_PERL(perl); push(aTHX_ newSViv(i)); }
void pushInt64(int perl, int64_t i) { ENTER_PERL(perl); push(aTHX_ newSViv(i)); }
void pushByte(int perl, uint8_t i) { ENTER_PERL(perl); push(aTHX_ newSVuv(i)); }
void pushUInt16(int perl, uint16_t i) { ENTER_PERL(perl); push(aTHX_ newSVuv(i)); }
void pushUInt32(int perl, uint32_t i) { ENTER_PERL(perl); push(aTHX_ newSVuv(i)); }
void pushUInt64(int perl, uint64_t i) { ENTER_PERL(perl); push(aTHX_ newSVuv(i)); }

void pushDecimal(int perl, DECIMAL d) {
	ENTER_PERL(perl);
	NV nv = ((NV)d.hi * 18446744073709551616.0 + (NV)d.lo) / pow(10.0, d.scale);
	push(aTHX_ newSVnv(d.sign ? -nv : nv));
}

void decref(int perl, int sv) { hfree(sv); }

int sv_2bool_(int perl, int h) { ENTER_SV(h); return SvTRUE(sv); }
int sv_2iv_(int perl, int h) { ENTER_SV(h); return (int)SvIV(sv); }
double sv_2nv_(int perl, int h) { ENTER_SV(h); return SvNV(sv); }
BSTR sv_2pv_(int perl, int h) { ENTER_SV(h); return to_bstr(aTHX_ sv); }
int64_t sv_2i64_(int perl, int h) { ENTER_SV(h); return SvIV(sv); }

/* for SV.cs and AV.cs: 0 undef, 1 integer, 2 other number, 3 string, 4 array reference,
 * 5 .NET object wrapper, 6 other reference or an array itself, 7 typed null */
int sv_kind_(int h) {
	ENTER_SV(h);
	if (sv_isobject(sv) && sv_derived_from(sv, "PerlNET::Object"))
		return 5;
	if (sv_isobject(sv) && sv_derived_from(sv, "PerlNET::Null"))
		return 7;
	if (SvROK(sv))
		return SvTYPE(SvRV(sv)) == SVt_PVAV ? 4 : 6;
	if (SvTYPE(sv) >= SVt_PVAV)
		return 6;
	if (!SvOK(sv))
		return 0;
	if (SvPOK(sv))
		return 3;
	return SvIOK(sv) ? 1 : SvNOK(sv) ? 2 : 3;
}

int sv_rv_(int h) { return SvROK(tab[h].sv) ? hborrow(h, SvRV(tab[h].sv)) : 0; }
int av_len_(int h) { ENTER_SV(h); return av_top_index((AV *)sv) + 1; }

int av_fetch_(int h, int i) {
	ENTER_SV(h);
	SV **p = av_fetch((AV *)sv, i, 0);
	return hborrow(h, p ? *p : &PL_sv_undef);
}

/* the GCHandle of a wrapper, or of the Type of a typed null */
int sv_gch_(int h) {
	ENTER_SV(h);
	if (sv_derived_from(sv, "PerlNET::Null"))
		sv = *av_fetch((AV *)SvRV(sv), 0, 0);
	return (int)SvIV(SvRV(sv));
}

int sv_isa_(int h, const char *klass) { ENTER_SV(h); return sv_isobject(sv) && sv_derived_from(sv, klass); }
void sv_dump_(int h) { ENTER_SV(h); sv_dump(sv); }

void OutputDebugString(const char *message) {
	fprintf(stderr, "%s\n", message);
}
