/*
 * Declares invoking an action either synchronously or asynchronously, returning a Task.
 */
using System;
using System.Threading.Tasks;

namespace ALBETO.MK.Utils
{
    public interface IMainThreadInvoker
    {
        void Invoke(Action action);
        Task InvokeAsync(Action action);
    }
}
