/*
 * Bit flags meant to be combined: for example, Error | Warning is 3, and Silent is 0.
 */
using System;

namespace Cyvotro.Common.CalLogs
{
    [Flags]
    public enum VerbosityLevelFlags : int
    {
        Silent = 0,
        Error = 1,
        Warning = 2,
        Info = 4
    }
}
