/*
 * Hosts a web view that loads URLs requested through the IWebView members and shows a loading
 * indicator only when a navigation takes longer than half a second. Navigating sets a flag,
 * records the URL and starts a one-shot timer. Navigated clears the flag; on success it stops the
 * timer, hides the indicator and error layout, and passes the URL to WebNavigated, while a failure
 * shows an error layout whose button reloads. On Android one store link is handed to the market
 * app instead of the web view, and the menu buttons raise events or invoke actions assigned by the
 * page's owner.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Miracle.Environment;
using Miracle.Utils;
using Miracle.ViewModels;
using Miracle.Views.Control;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views
{
    [DesignTimeVisible(true)]
    public partial class MainPage : ContentPage, IWebView
    {
        /// <summary>
        /// Set in the constructor to the titleView element declared in XAML.
        /// </summary>
        public MainTitleView TitleView { get; set; }

        System.Timers.Timer webViewLoadingTimer;
        bool webViewNavigating;

        public Action<string> WebNavigated { get; set; }
        public string CurruntUrl { get; private set; }
        
        public MainPage()
        {
            InitializeComponent();
            TitleView = titleView;
            // The timer must exist before the first navigation, since the Navigating and Navigated
            // handlers use it.
            SetTimer();

            // The connection echo test, started and shown from the menu.
            toolbarView.AddButton("start", ConnectionTest);
            toolbarView.AddButton("show", show);
        }

        void SetTimer()
        {
            // With AutoReset false, Elapsed fires at most once per Start, 500 ms after a
            // navigation begins.
            webViewLoadingTimer = new System.Timers.Timer() { AutoReset = false, Interval = 500/*0.5s*/ };
            webViewLoadingTimer.Elapsed += WebViewLoadingTimer_Elapsed;
            MemoryManager.ResourceFree += webViewLoadingTimer.Dispose;
        }

        public void WebNavigate(string url)
        {
            // Setting Source happens on the main thread after a 1 ms delay, so the caller returns
            // before the web view changes.
            Task.Run(async () =>
            {
                //to update MainPager
                await Task.Delay(1);
                MainThreadInvoker.Invoker.Invoke(() =>
                {
                    UrlWebViewSource source = new UrlWebViewSource()
                    {
                        Url = url,
                    };
                    webView.Source = source;
                });
            });
        }

        public void WebReload()
        {
            Task.Run(async () =>
            {
                await Task.Delay(10);
                // CurruntUrl is set in Navigating before a load completes, so after a failure this
                // retries the URL that was attempted.
                if (webView.Source is UrlWebViewSource)
                {
                    WebNavigate(CurruntUrl);
                }
            });
        }

        void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Cleared before the failure check, so a timer that elapses after a failed load does
            // not turn the indicator on.
            webViewNavigating = false;

            if (e.Result == WebNavigationResult.Failure)
            {
                urlConnectionErrorLayout.IsVisible = true;
                return;
            }

            urlConnectionErrorLayout.IsVisible = false;
            CurruntUrl = e.Url;
            webViewLoadingTimer.Stop();
            TurnOffIndicator();

            WebNavigated?.Invoke(e.Url);
        }

        void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // A redirected store link returns here, so it starts no timer, sets no flag and does
            // not vibrate.
            if (OpenStore(e)) return;

            webViewNavigating = true;
            CurruntUrl = e.Url;
            webViewLoadingTimer.Start();
            App.Vibrate();
        }

        void UrlErrorButton_Clicked(object sender, EventArgs e)
        {
            WebReload();
        }

        bool OpenStore(WebNavigatingEventArgs e)
        {
            if (Xamarin.Forms.Device.RuntimePlatform == "Android" && e.Url == "https://play.google.com/store/apps/details?id=com.example.miracle")
            {
                // Builds the market URL from Compile.AndroidPackageName, not from the id in the
                // matched link.
                string url = string.Format("market://details?id=" + Compile.AndroidPackageName);
                // Blocks on CanOpenAsync; if the market scheme cannot be opened, the web view
                // loads the page normally.
                if (Launcher.CanOpenAsync(url).Result)
                {
                    Launcher.OpenAsync(url);
                    e.Cancel = true;
                    return true;
                }
            }

            return false;
        }

        void WebViewLoadingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs off the main thread, so the flag check and the indicator change are
            // moved onto it.
            MainThreadInvoker.Invoker.Invoke(() =>
            {
                if (webViewNavigating == true) TurnOnIndicator();
            });
        }

        void TurnOnIndicator()
        {
            loadingWebViewIndicator.IsRunning = true;
            loadingWebViewIndicatorLayout.IsVisible = true;
        }

        void TurnOffIndicator()
        {
            loadingWebViewIndicator.IsRunning = false;
            loadingWebViewIndicatorLayout.IsVisible = false;
        }

        //test
        bool test;
        public Action Start { get; set; }
        public Action Stop { get; set; }
        public Action Show { get; set; }
        private void ConnectionTest(object sender, EventArgs e)
        {
            // The first click sets test to true, relabels the button "stop" and invokes Start; the
            // next click reverses both and invokes Stop.
            test = !test;
            (sender as Button).Text = (sender as Button).Text == "start" ? "stop" : "start";
            if (test == true) Start?.Invoke();
            else Stop?.Invoke();
        }

        private void show(object sender, EventArgs e)
        {
            Show?.Invoke();
        }

        public event EventHandler NavigatedDevicePageClicked;
        public event EventHandler NavigatedUserSettingPageClicked;

        private void RefreshButton_Clicked(object sender, EventArgs e)
        {
            WebReload();
        }

        private void MenuButton_Clicked(object sender, EventArgs e)
        {
            toolbarView.IsVisible = true;
        }

        void NavigateDevicePageButton_Clicked(object sender, EventArgs e)
        {
            // SettingPageButton의 SettingPage Navigation 부분 문제 발생으로 MainPage에서 처리
            NavigatedDevicePageClicked?.Invoke(sender, e);
        }

        void NavigateUserSettingPageButton_Clicked(object sender, EventArgs e)
        {
            // SettingPageButton의 SettingPage Navigation 부분 문제 발생으로 MainPage에서 처리
            NavigatedUserSettingPageClicked?.Invoke(sender, e);
        }
    }
}
