#pragma warning disable 0626

namespace ZenneVik {

	/// <summary>
	/// Managed handle for a Perl object blessed into ZenneVik::PDFForms. Every call into Perl locks
	/// the shared interpreter, and so does disposal.
	/// </summary>
	public sealed class PDFForms: System.IDisposable {

		internal PerlRuntime.SV	__self;
		internal System.Runtime.InteropServices.GCHandle __selfHandle;

		/// <summary>
		/// __PureProxy only picks this overload. The GCHandle keeps the SV wrapper reachable until
		/// Dispose frees it.
		/// </summary>
		internal PDFForms(object self, __PureProxy ignored) {
			__self = (PerlRuntime.SV) self;
			__selfHandle = System.Runtime.InteropServices.GCHandle.Alloc(__self);
		}

		public PDFForms() : this(__new(), null) {
		}

		private static object __new() {
			lock (__perl.Interp) {
				System.Exception e;
				__perl.Interp.pushmark();
				__perl.Interp.pushstr("ZenneVik::PDFForms");
				PerlRuntime.SV sv = __perl.Interp.callsv(true, "new", "ZenneVik::PDFForms", out e);
				if (e != null)
					throw e;
				return sv;
			}
		}

		static PDFForms() {
			// This installs a fallback constructor that blesses an empty hash. It is installed
			// only when the package defines no new of its own.
			__perl.Interp.eval("*ZenneVik::PDFForms::new = sub {bless {} => 'ZenneVik::PDFForms'} unless defined &ZenneVik::PDFForms::new");
		}

		public void Dispose() {
			Dispose(true);// cleanup managed and unmanaged resources.
			System.GC.SuppressFinalize(this);// we took care of business and do not need finalization
		}
		~PDFForms() {// finalizer - here we cleanup unmanaged resources only.
			Dispose(false);
		}

		public void Dispose(bool disposing) {// called from finalize and dispose
			try {
				lock (__perl.Interp) {
					// Once ProcessExit has destroyed the interpreter, IsAlive is false and decref
					// is skipped. Clearing __self makes a second Dispose do nothing.
					if (__perl.Interp.IsAlive && __self != null) {
						__self.Dispose();
						__selfHandle.Free();
						__self = null;
					}
				}
			} catch {
			}
		}
	}
}
