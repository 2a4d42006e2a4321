/*
 * Declares the managed callbacks that native PerlNH code invokes, as an IUnknown-based COM
 * interface, so each method's position fixes its vtable slot. All parameters are plain ints, and
 * every method takes at least one ref int it can write back. Reordering, adding or removing a
 * member shifts every later slot, and the native table must match that change.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
// The callbacks that PerlNH calls, in the order of its vtable (stubs/PerlNH.c repeats it).
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInterpreter {
    object argv(int perl, ref int rt);
    object ctor(int x, int klass_, int args_, ref int e, ref int rt);
    object call(int x, int o_, int method_, int args_, ref int e, ref int rt);
    object call_static(int x, int klass_, int method_, int args_, ref int e, ref int rt);
    object prop_fetch(int o_, int prop_name_, ref int e, ref int rt);
    object prop_fetch_static(int x, int klass_, int prop_name_, ref int e, ref int rt);
    void prop_store(int o_, int prop_name_, int value_, ref int e);
    void prop_store_static(int x, int klass_, int prop_name_, int value_, ref int e);
    int array_fetchsize(int o_, ref int e);
    object array_fetch(int o_, int i, ref int e, ref int rt);
    void array_store(int o_, int i, int v_, ref int e);
    object enumeration(int o_, ref int e, ref int rt);
    object enum_value(int x, int klass_, int name_, ref int e, ref int rt);
    /// <summary>
    /// The @ prefix lets this member be named typeof despite the C# keyword.
    /// </summary>
    object @typeof(int x, int klass_, ref int e, ref int rt);
    int boolify(int o_, ref int e);
    double numify(int o_, ref int e);
    string stringify(int o_, ref int e);
    void gch_free(int o_, ref int e);
    int extract_target(int o_, ref int e);
    void svdump(int ptr, ref int e);
}

}
