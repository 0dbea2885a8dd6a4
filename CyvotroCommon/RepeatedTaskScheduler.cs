namespace Cyvotro.Common
{
    /// <summary>
    /// Scheduler handed to services that repeat work; the callers run their own loops and use none of its members.
    /// </summary>
    public class RepeatedTaskScheduler
    {
    }
}
