/*
 * Builds and starts the Xamarin.Forms app. The constructor runs Init, which registers platform
 * settings and the WebRequest dependency, resets memory, and loads user settings, text resources
 * and configuration. It then builds the main page inside a navigation page and hands that page to
 * a MainControl. Static helpers let other code show alerts on the current main page and vibrate
 * the device on Android.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using Miracle.Environment;
using Miracle.Services;
using Miracle.ViewModels;
using Miracle.Views;
using System.Net.Http;

namespace Miracle
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Static, so other code can reach it without an App instance; Init assigns it.
        /// </summary>
        static public NavigationPage NaviPage { get; set; }

        public App()
        {
            InitializeComponent();


            // Runs after InitializeComponent, so resources declared in the app's XAML are already
            // loaded when Init builds pages.
            Init();

        }

        /// <summary>
        /// Xamarin向けの設定
        /// </summary>
        void InitXamarinConfig()
        {
            // UWPのStaticリソースのイメージ出力をキャッシュだした場合変更する場所
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Application.SetImageDirectory(Current.On<Xamarin.Forms.PlatformConfiguration.Windows>(), "drawable");

            // 外部リソースの登録
            DependencyService.Register<WebRequest>();
        }

        /// <summary>
        /// アプリケーション固有の初期化処理
        /// </summary>
        void Init()
        {
            // Xamarin向けの設定
            InitXamarinConfig();

            // 大量にファイルを開くので、メモリをリフレッシュ
            MemoryManager.Reset();

            // ユーザー設定の初期化
            UserSetting.Init();

            // テキストリソース読み込み
            TextResource.Text.Load();

            // 環境設定
            Configuration.Settings.Load();

            MainPage page = new MainPage();
            NaviPage = new NavigationPage(page);
            // The window root is the navigation wrapper, so the navigation stack starts with this
            // same MainPage instance.
            MainPage = NaviPage;

            // イベントコントローラ設定
            MainControl eventHandler = new MainControl(page);
            // The controller gets the same page instance that the navigation root shows.
            eventHandler.Init();
        }

        #region Xamarin向けの外部関数を登録

        /// <summary>
        /// Xamarinのメインページのポップアップフレーム表示
        /// </summary>
        /// <param name="title"> タイトル</param>
        /// <param name="message">メッセージ</param>
        /// <param name="cancel">ボタンキャプション</param>
        static public async void DisplayAlert(string title, string message, string cancel)
        {
            // Because the method is async void, callers cannot await it and it returns at this
            // await.
            await Task.Run(() =>
            {
                var mainPage = Current?.MainPage;
                if (mainPage == null)
                {
                    // With no application or main page yet, the alert is dropped without notice.
                    return;
                }

                // MainThreadより実行
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The alert is marshalled to the main thread because Task.Run left the work on
                    // a pool thread.
                    await mainPage.DisplayAlert(title, message, cancel);
                });
            });
        }

        /// <summary>
        /// デバイスのVibration機能を呼び出す。(ユーザー設定済み)
        /// </summary>
        /// <param name="milliseconds"> ミリ秒</param>
        static public void Vibrate(long milliseconds)
        {
            // ユーザー設定済みの場合動作 
            if (Device.RuntimePlatform == Device.Android)
            {
                // Vibration happens only on Android and only when the user setting allows it;
                // elsewhere nothing happens.
                if (UserSetting.UserSet.IsVibrate)
                {
                    Vibration.Vibrate(milliseconds);
                }
            }
        }

        /// <summary>
        /// デバイスのVibration機能を呼び出す。(ユーザー設定済み)
        /// </summary>
        static public void Vibrate()
        {
            // ユーザー設定済みの場合動作 
            if (UserSetting.UserSet.IsVibrate)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    if (UserSetting.UserSet.IsVibrate)
                    {
                        // Same checks as the overload above, with a fixed 50 ms pulse.
                        Vibration.Vibrate(50);
                    }
                }
            }
        }

        #endregion

        #region イベントハンドラ

        /// <summary>
        /// The lifecycle overrides take no action; all startup work runs from the constructor
        /// through Init.
        /// </summary>
        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {

        }

        #endregion
    }
}
