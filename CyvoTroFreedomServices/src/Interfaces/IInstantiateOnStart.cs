namespace CyvoTro.Freedom.Services.Interfaces
{
    /// <summary>
    /// Marks a service that is created when the app starts (HomePage resolves them all), so its
    /// background work runs from launch.
    /// </summary>
    public interface IInstantiateOnStart
    {
    }
}
