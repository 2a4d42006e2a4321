/*
 * Holds the shared Perl interpreter that the PDFForms wrapper calls into.
 */
#pragma warning disable 0626
internal class __perl {
    public static PerlRuntime.Interpreter Interp;

    static __perl() {
         new PerlRuntime.Interpreter(ref Interp, null, false);
    }

}

/// <summary>
/// Only tags the PDFForms constructor that wraps an existing Perl value.
/// </summary>
internal class __PureProxy {
}
