/*
 * Build-wide constants: an UnLock flag fixed at false and the Android package name.
 */
namespace Miracle.Environment
{
    public static class Compile
    {
        public static bool UnLock { get; } = false;

        public static string AndroidPackageName { get; } = "com.albeto.miracle";
    }
}
