/*
 * Server states and a health report made of a flag and fault strings, with two report classes of
 * identical shape.
 */
namespace Keysight.LORROVIK.mmWave.Status
{
    /// <summary>
    /// Running is 0 here; eServerStatus orders the same names differently.
    /// </summary>
    public enum ServerStatus
    {
        Running,
        Shutdown,
        Faulted,
        Initializing
    }

    public interface ISystemStatus
    {
        bool Healthy { get; }
        string[] Faults { get; }
    }

    public class S9100ASystemStatus : ISystemStatus
    {
        public bool Healthy { get; set; }
        public string[] Faults { get; set; }
    }

    public class E7770BasedCIUSystemStatus : ISystemStatus
    {
        public bool Healthy { get; set; }
        public string[] Faults { get; set; }
    }
}
