/*
 * Platform service that reports whether the device screen is on.
 */
namespace Miracle.Services
{
    public interface ISystemState
    {
        bool IsScreenOn { get; }
    }
}
