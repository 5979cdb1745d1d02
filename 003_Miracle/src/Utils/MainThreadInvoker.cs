/*
 * Runs actions on the UI thread through Xamarin.Essentials through one shared instance, either
 * queued without waiting or awaited until the action finishes.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using ALBETO.MK.Utils;

namespace Miracle.Utils
{
    public class MainThreadInvoker : IMainThreadInvoker
    {
        public static MainThreadInvoker Invoker { get; private set; } = new MainThreadInvoker();

        /// <summary>
        /// The constructor is private, so the static Invoker is the only instance.
        /// </summary>
        private MainThreadInvoker() { }

        public void Invoke(Action action)
        {
            MainThread.BeginInvokeOnMainThread(action);
        }

        public async Task InvokeAsync(Action action)
        {
            await MainThread.InvokeOnMainThreadAsync(action);
        }
    }
}
