/*
 * Tracks a sync step's progress; NotStarted is zero, so an unset state reads as NotStarted.
 */
using System.Collections.Concurrent;

namespace CyvoTro.Freedom.ViewModels.Sync
{
    public enum SyncStepState
    {
        NotStarted,
        Running,
        Done,
        Error
    }
}
