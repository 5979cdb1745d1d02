/*
 * Holds one shared cleanup callback that is set, invoked on demand, and cleared by Reset.
 */
using System;

namespace Miracle.Environment
{
    public static class MemoryManager
    {
        public static Action ResourceFree { get; set; } = null;
        public static void OnResourceFree() => ResourceFree?.Invoke();

        public static void Reset() => ResourceFree = null;
    }
}
