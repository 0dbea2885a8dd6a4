// Stands in for Java.Lang.Object (Mono.Android): the base of the Android API's objects, here a plain disposable object.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Base of the Android API's objects. Disposing drops only the managed peer; the device object
    /// (a system service, say) lives on.
    /// </summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
