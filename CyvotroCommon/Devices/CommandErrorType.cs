namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Kinds of error a phx42 reports for a command.
    /// </summary>
    public enum CommandErrorType
    {
        FlameoutDuringIgnite,
        FailedToIgnite
    }
}
