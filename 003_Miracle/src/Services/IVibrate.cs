/*
 * Platform vibration service: a short tick effect, or a vibration lasting a given number of
 * milliseconds.
 */
namespace Miracle.Services
{
    public interface IVibrate
    {
        void EffectTick();

        void Vibrate(long milliseconds);
    }
}
