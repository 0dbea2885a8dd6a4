// Stands in for Android.OS.PowerManager (Mono.Android): wake locks, counted as on a device (no screen or CPU to keep awake here).
using System;

namespace Android.OS
{
    public class PowerManager : Java.Lang.Object
    {
        internal static readonly PowerManager Instance = new PowerManager();

        private PowerManager()
        {
        }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            return new WakeLock(tag);
        }

        /// <summary>A reference-counted wake lock.</summary>
        public class WakeLock : Java.Lang.Object
        {
            private int _count;

            private readonly string _tag;

            internal WakeLock(string tag)
            {
                _tag = tag;
            }

            public bool IsHeld => _count > 0;

            public void Acquire()
            {
                _count++;
            }

            /// <summary>Releasing a lock that is not held throws, as on Android ("WakeLock under-locked").</summary>
            public void Release()
            {
                if (_count == 0)
                    throw new InvalidOperationException("WakeLock under-locked " + _tag);
                _count--;
            }
        }
    }
}
