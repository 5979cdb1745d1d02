/*
 * Web view contract to navigate to or reload a url and expose the current url, with navigation
 * reported through a settable string callback.
 */
using System;

namespace Miracle.Views
{
    public interface IWebView
    {
        Action<string> WebNavigated { get; set; }

        string        CurruntUrl    { get; }  

        void WebNavigate(string url);

        void WebReload();
    }
}
