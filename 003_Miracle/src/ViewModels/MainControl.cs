/*
 * Drives the main page. It wires the page to a web control and a device control and restores the
 * last saved device. It then runs a background loop that checks network and device state every two
 * seconds and reacts when the state changes. The constructor attaches a router and a device-event
 * handler; their detachment is registered with MemoryManager.ResourceFree, which also cancels the
 * polling task. Init moves InitialOperation to the thread pool; InitialOperation loads the
 * settings and then starts polling through StartCheck. Start, Stop and Show are handed to the page
 * as delegates and run an echo test that writes batches of echo commands and counts connections
 * and replies.
 */
using Miracle.Enum;
using Miracle.Environment;
using Miracle.Resx;
using Miracle.Services;
using Miracle.Utils;
using Miracle.ViewModels.Sub;
using Miracle.Views;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device.Usb;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace Miracle.ViewModels
{
    /// <summary>
    /// AppState changes are published through PropertyChanged, which is always raised on the main
    /// thread, so page bindings can update even when the polling task sets the state.
    /// </summary>
    public class MainControl : INotifyPropertyChanged
    {
        private readonly MainPage mainPage;

        public MainControl(MainPage page)
        {
            // WebControl must exist before InitMainPage attaches the router to it.
            WebControl = new WebControl();
            // devicePage is created by its field initializer before this body runs, so its
            // DeviceControl is already available here.
            DeviceControl = devicePage.DeviceControl;

            mainPage = page;

            // mainPage must be assigned first, because InitMainPage and the delegate assignments
            // below read it.
            InitMainPage();

            // If this fetch returns nothing, the polling loop retries it once the network
            // recovers.
            InitLanguageKeys();

            // Runs only when Compile.UnLock is set. It writes default device entries into the
            // settings before InitialOperation reads them.
            if (Compile.UnLock)
                SetUnlock();

            // The page calls these three delegates to drive the echo test.
            mainPage.Start = Start;
            mainPage.Stop = Stop;
            mainPage.Show = Show;
        }

        private void InitMainPage()
        {
            // The page binds to this object for AppState, while the title view binds to the device
            // control.
            mainPage.BindingContext = this;
            mainPage.TitleView.BindingContext = DeviceControl;

            mainPage.NavigatedDevicePageClicked += (s, e) => { LoadAndNavigateDevicePage(); };
            // Pops to the root first, so the settings page is pushed directly above the root and
            // not on top of other pages.
            mainPage.NavigatedUserSettingPageClicked += async (s, e) =>
            {
                await mainPage.Navigation.PopToRootAsync(false);
                await mainPage.Navigation.PushAsync(userSettingPage, false);
            };

            // Router and DeviceEvent are kept so that the ResourceFree handler detaches exactly
            // these instances.
            Router = Device2WebRouter.Attach(DeviceControl, WebControl, mainPage);
            DeviceEvent = Sub.DeviceEvent.Attach(DeviceControl, mainPage.TitleView, MainThreadInvoker.Invoker);

            MemoryManager.ResourceFree += () =>
            {
                Device2WebRouter.Detach(Router);
                Sub.DeviceEvent.Detach(DeviceEvent);
            };
        }

        public void InitLanguageKeys()
        {
            // GetServerLanguages returns an empty dictionary on any failure, so Count is 0 when
            // the server cannot be reached.
            var serverLangs = WebControl.GetServerLanguages();
            if (serverLangs.Count > 0)
            {
                // The languages are added on the main thread, while the flag below is set right
                // away on the calling thread.
                MainThreadInvoker.Invoker.Invoke(() =>
                {
                    Language.AddLanguages(serverLangs);
                });
                // Once this flag is set, CheckAndUpdateState stops retrying this call when the
                // network comes back.
                isServerLangInitialized = true;
            }
        }

        /// <summary>
        /// Writes a default Bluetooth device and default device info only for entries that are
        /// absent, and saves once if either was added. Stored values are never overwritten.
        /// </summary>
        public void SetUnlock()
        {
            bool isChange = false;

            if (Configuration.Settings[Configuration.Device] == null)
            {
                Configuration.Settings[Configuration.Device] = new BtDevice("Miracle-A9 Edge", "unlock");
                isChange = true;
            }
            if (Configuration.Settings[Configuration.DeviceInfo] == null)
            {
                Configuration.Settings[Configuration.DeviceInfo] = new DeviceInfo
                {
                    MachineID = "25",
                    FirmWareVersion = "7.87",
                    SerialNumber = string.Empty
                };
                isChange = true;
            }

            if (isChange)
                Configuration.Settings.Save();
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it. The work runs on a thread pool
        /// thread, so settings loading, including a blocking reconnect wait, stays off the calling
        /// thread.
        /// </summary>
        public async void Init()
        {
            await Task.Run(async () => await InitialOperation());
        }

        public DeviceControl DeviceControl { get; private set; }
        public Sub.Device2WebRouter Router { get; private set; }
        public Sub.DeviceEvent DeviceEvent { get; private set; }
        public WebControl WebControl { get; private set; }

        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged, because SetProperty
        /// does not compare values.
        /// </summary>
        public State AppState
        {
            get => state;
            set
            {
                SetProperty(ref state, value);
            }
        }

        /// <summary>
        /// On the main thread, pops to the root, refreshes the bonded device list and then pushes
        /// the device page, so the list is current when the page appears.
        /// </summary>
        public void LoadAndNavigateDevicePage()
        {
            MainThreadInvoker.Invoker.Invoke(async () =>
            {
                await mainPage.Navigation.PopToRootAsync(false);

                await Task.Delay(10);
                DeviceControl.LoadBondedDevices();
                await Task.Delay(10);

                await mainPage.Navigation.PushAsync(devicePage, false);
            });
        }

        public async Task InitialOperation()
        {
            // The stored device and device info are read once here; LoadSettings later uses these
            // captured values.
            var dev = Configuration.Settings[Configuration.Device];
            var deviceinfo = Configuration.Settings[Configuration.DeviceInfo];
            IDevice device = null;

            // When DeviceControl reports InvokeRequired, the routine is passed to EnableBluetooth
            // as a callback and nothing here waits for it. Otherwise it runs inline before this
            // method returns.
            if (DeviceControl.InvokeRequired)
                DeviceControl.EnableBluetooth(() =>
                {
                    InitializeRoutine();
                });
            else
                InitializeRoutine();

            // Keeps the method awaitable; nothing is left to await at this point.
            await Task.CompletedTask;

            // Restores the last connection only when the stored device is an IDevice. The device
            // info, the web page and AppState, which leaves Initializing here, are restored only
            // when the stored info is also an IDeviceInfo.
            void LoadSettings()
            {
                DeviceControl.LoadBondedDevices();

                if (dev is IDevice device1)
                {
                    if (deviceinfo is IDeviceInfo deviceinfo1)
                    {
                        AppState = State.None;
                        Router.WebNavigate(deviceinfo1, UserSetting.UserSet.Language);
                        DeviceControl.LastConnectedDeviceInfo = deviceinfo1;
                        Router.CurrentDevice = Router.LastDevice = device1;
                        DeviceControl.LastConnectedDevice = device1;
                    }

                    // Only devices of either BtDevice type are wrapped and may reconnect
                    // automatically; other IDevice kinds are still restored above but get no
                    // reconnect.
                    if (dev is BtDevice || dev is Models.BtDevice)
                    {
                        device = new BtDeviceExtension((IDevice)dev, MainThreadInvoker.Invoker);
                        if (UserSetting.UserSet.ConnectLastDevice)
                            DeviceEvent.AutoReConnect((object)device as BtDeviceExtension, 2).Wait();
                    }
                }
            }

            void InitializeRoutine()
            {
                // Any exception from loading settings or building the checker is swallowed; the
                // state polling starts even when loading the settings fails, so the app does not
                // stay in Initializing.
                try
                {
                    try
                    {
                        LoadSettings();
                    }
                    finally
                    {
                        // The checker is built after LoadSettings, so the first poll in StartCheck
                        // sees LastConnectedDeviceInfo as LoadSettings left it.
                        StateChecker.Builder builder = new();
                        builder.SetDeviceControl(DeviceControl);
                        var stateChecker = builder.Build();
                        StartCheck(stateChecker);
                    }
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Starts the polling task and registers its cancellation with ResourceFree. The local
        /// flags below are captured by the nested functions and live as long as the task does.
        /// </summary>
        private void StartCheck(StateChecker stateChecker)
        {
            // OpenSettingPageIfNeed clears this flag, so the device page opens automatically at
            // most once per StartCheck call.
            bool autoBluetoothDeviceShow = true;

            var cancelSource = new CancellationTokenSource();
            var cancel = cancelSource.Token;

            ISystemState systemState = DependencyService.Get<ISystemState>();
            // Records whether the screen was on at the previous tick, so the switch from off to on
            // can be detected.
            bool isScreenOnFlag = true;

            async Task StateCheckRoutine()
            {
                try
                {
                    // When the last device's info is complete, only the network is checked;
                    // otherwise the device is checked as well.
                    if (DeviceControl.LastConnectedDeviceInfo?.HasCompleteData ?? false)
                        AppState = stateChecker.CheckNetwork();
                    else
                        AppState = stateChecker.CheckNetworkAndDevice();

                    // The first result is handled outside the loop, because the loop reacts only
                    // to changes from the previous AppState.
                    HandleApplicationState();

                    await Task.Delay(2000);

                    while(true)
                    {
                        // When no ISystemState service exists, the screen counts as on, so polling
                        // never pauses.
                        if (systemState?.IsScreenOn ?? true)
                        {
                            // After the screen comes back on, waits an extra 3 s before checking.
                            // While the screen is off no checks run and AppState keeps its last
                            // value.
                            if (!isScreenOnFlag)
                            {
                                isScreenOnFlag = true;
                                await Task.Delay(3000);
                            }

                            CheckAndUpdateState();
                        }
                        else
                            isScreenOnFlag = false;

                        await Task.Delay(2000);

                        // Cancellation is seen only here, after the delay, so stopping can take up
                        // to one full tick.
                        if (cancel.IsCancellationRequested)
                        {
                            cancel.ThrowIfCancellationRequested();
                        }
                    }
                }
                catch (OperationCanceledException) { }
            }

            void HandleApplicationState()
            {
                // Only an exact DeviceNotConnected opens the device page. The combined value
                // InternetNotConnected | DeviceNotConnected and every other state take no action.
                switch (AppState)
                {
                    case State.None:
                        break;
                    case State.InternetNotConnected:
                        break;
                    case State.DeviceNotConnected:
                        OpenSettingPageIfNeed();
                        break;
                    case State.ServerError:
                        break;
                    case State.InternetNotConnected | State.DeviceNotConnected:
                        break;
                    default:
                        break;
                }
            }

            void CheckAndUpdateState()
            {
                State newState;
                if (DeviceControl.LastConnectedDeviceInfo?.HasCompleteData ?? false)
                    newState = stateChecker.CheckNetwork();
                else
                    newState = stateChecker.CheckNetworkAndDevice();

                // The switch compares newState with the previous AppState, which is overwritten
                // only afterwards. Moving that assignment above the switch would stop the recovery
                // branch from ever firing.
                switch (newState)
                {
                    case State.None:
                        // Example: from ServerError to None, it waits 1 s, reloads the web page,
                        // retries the server languages if they never loaded, waits 1 s, and then
                        // sets AppState to None. From None to None it does nothing. These waits
                        // block the polling thread.
                        if (AppState == State.InternetNotConnected || AppState == State.ServerError)
                        {
                            Task.Delay(1000).Wait();
                            mainPage.WebReload();
                            if (!isServerLangInitialized)
                                InitLanguageKeys();
                            Task.Delay(1000).Wait();
                        }
                        break;
                    case State.DeviceNotConnected:
                        // Only the first DeviceNotConnected opens the page; later ones just update
                        // AppState.
                        if (autoBluetoothDeviceShow)
                            OpenSettingPageIfNeed();
                        break;
                }

                AppState = newState;
            }

            // Blocks the calling thread for 3 s before looking at the current page. It navigates
            // only when neither DevicePage nor DeviceEditPage is showing, and adds the Bluetooth
            // guide alert when Bluetooth is supported.
            void OpenSettingPageIfNeed()
            {
                // The flag is cleared before the page check, so no later attempt is made even when
                // the device page was already open.
                autoBluetoothDeviceShow = false;
                Task.Delay(3000).Wait();
                var page = Application.Current.MainPage as NavigationPage;
                if (!(page.CurrentPage is DevicePage or DeviceEditPage))
                {
                    LoadAndNavigateDevicePage();
                    if (DeviceControl.IsBluetoothSupported)
                        App.DisplayAlert(TextResource.Text[TextIndex.ConnectionGuide]
                            , TextResource.Text[TextIndex.BluetoothDetailGuideMessage]
                            , TextResource.Text[TextIndex.OK]);
                }
            }

            // The token is passed to Task.Run and is also checked inside the loop.
            stateCheckTask = Task.Run(StateCheckRoutine, cancel);
            MemoryManager.ResourceFree += () =>
            {
                // Cancels until the task has ended; a finished or faulted task is left alone. The
                // task of an async routine reports WaitingForActivation, never Running.
                if (!stateCheckTask.IsCompleted)
                    cancelSource.Cancel();
            };
        }

        /// <summary>
        /// Starts an echo test: resets the counters and the recent lines, then subscribes the
        /// counters to device events. A pool task then writes a batch of echo commands every 3 s
        /// while connected.
        /// </summary>
        private void Start()
        {
            source = new CancellationTokenSource();

            DisConnectedCount = 0;
            ConnectedCount = 0;
            WriteCount = 0;
            ReadCount = 0;
            // list is shared with the read callback and with Show, so it is cleared under
            // testLock.
            lock (testLock)
            {
                list.Clear();
            }

            DeviceControl.DeviceConnected += DeviceControl_DeviceConnected;
            DeviceControl.DeviceDisConnected += DeviceControl_DeviceDisConnected;
            DeviceControl.ReadCallback += DeviceControl_ReadCallback;

            StringBuilder data = new StringBuilder();

            // The 30 echo commands are joined into one string and sent as a single write;
            // WriteCount grows by 30 for each write.
            for (int i = 0; i < 30; i++)
                data.Append(MachineCommand.Echo);

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // The cancellation check sits inside the connected branch after the 3 s
                        // wait, so Stop takes effect at the next write attempt made while
                        // connected.
                        if (DeviceControl.IsConnected)
                        {
                            await Task.Delay(3000);

                            source.Token.ThrowIfCancellationRequested();

                            // date holds the time just before the last write; Show displays it.
                            date = DateTime.Now;

                            DeviceControl.Write(data.ToString());
                            WriteCount += 30;
                        }
                    }
                }
                catch (OperationCanceledException) { source.Dispose(); }
                catch (IOException) { }
            }, source.Token);
        }

        /// <summary>
        /// Device data may arrive in pieces. testBuffer assembles them and the loop drains every
        /// complete value. Only values equal to "!LB1;" raise ReadCount and are kept in tmp.
        /// </summary>
        private void DeviceControl_ReadCallback(string obj)
        {
            testBuffer.PushBack(obj);

            while (testBuffer.IsCompleted)
            {
                var value = testBuffer.PopFront();
                if (value == "!LB1;")
                {
                    ReadCount++;
                    tmp.Append(value);
                }

                // This test runs for every popped value, matched or not, whenever ReadCount is a
                // multiple of 10. Example: on the 10th match an entry holding ten copies of the
                // reply is stored and tmp is cleared; an unmatched value that arrives while
                // ReadCount is still 10 stores another entry with empty data.
                if (ReadCount % 10 == 0)
                {
                    lock (testLock)
                    {
                        list.Add(DateTime.Now.ToString() + " -> " + tmp.ToString());
                        tmp.Clear();
                        // Only the three newest entries are kept; the oldest is dropped when a
                        // fourth arrives.
                        if (list.Count > 3)
                            list.RemoveAt(0);
                    }
                }
            }
        }

        private void DeviceControl_DeviceDisConnected(object sender, DeviceEventArgs e)
        {
            DisConnectedCount++;
        }

        private void DeviceControl_DeviceConnected(object sender, DeviceEventArgs e)
        {
            ConnectedCount++;
        }

        /// <summary>
        /// Stops the echo loop and the connect and disconnect counters at once. The read handler
        /// stays attached 5 s longer, so replies still arriving are counted.
        /// </summary>
        private void Stop()
        {
            source.Cancel();
            DeviceControl.DeviceConnected -= DeviceControl_DeviceConnected;
            DeviceControl.DeviceDisConnected -= DeviceControl_DeviceDisConnected;
            Task.Run(async () =>
            {
                await Task.Delay(5000);
                DeviceControl.ReadCallback -= DeviceControl_ReadCallback;
            });
        }

        /// <summary>
        /// Shows two alerts. The first gives the disconnect and reconnect counts, the echoes sent
        /// and read, and the recent reply lines; the second gives the time of the last write.
        /// </summary>
        private void Show()
        {
            string result()
            {
                StringBuilder sb = new StringBuilder();
                // The entries are copied under testLock so the read callback cannot change list
                // during the loop.
                lock (testLock)
                {
                    for (int i = 0; i < list.Count; i++)
                        sb.Append(list[i] + "\r\n");
                }
                return sb.ToString();
            }

            App.DisplayAlert("연결 정보", "연결끊김 : " + DisConnectedCount.ToString() + ", 재연결 : " + ConnectedCount.ToString() +
                "\r\n보낸 에코 수 : " + WriteCount.ToString() + "\r\n읽은 에코 수 : " + ReadCount.ToString() +
                "\r\n최근 데이터\r\n" + result(), "확인");
            App.DisplayAlert("마지막 루프 기록", date.ToString(), "확인");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Marshalled to the main thread, so handlers and bindings run there even when AppState is
        /// set from the polling task.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            MainThreadInvoker.Invoker.Invoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        /// <summary>
        /// Stores the value and then notifies without any comparison; the property name comes from
        /// CallerMemberName.
        /// </summary>
        protected void SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            backingStore = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Lets the ResourceFree handler tell whether polling has already ended before it cancels.
        /// </summary>
        private Task stateCheckTask;
        /// <summary>
        /// Created by field initialization, before the constructor body reads its DeviceControl.
        /// </summary>
        private readonly DevicePage devicePage = new();
        private readonly UserSettingPage userSettingPage = new();

        /// <summary>
        /// Set only after server languages load; while it is false, the polling loop retries the
        /// load when the network recovers.
        /// </summary>
        private bool isServerLangInitialized = false;

        private int ReadCount;
        private int WriteCount;

        private int DisConnectedCount;
        private int ConnectedCount;

        /// <summary>
        /// Stays Initializing until LoadSettings or the first poll sets a state.
        /// </summary>
        private State state = State.Initializing;

        private DateTime date;
        private readonly DeviceReadBuffer testBuffer = new DeviceReadBuffer();
        private readonly List<string> list = new List<string>();
        private readonly StringBuilder tmp = new StringBuilder();
        /// <summary>
        /// Guards list. tmp and testBuffer are used only by the read callback.
        /// </summary>
        private readonly object testLock = new object();

        /// <summary>
        /// Created by each Start and cancelled by Stop.
        /// </summary>
        CancellationTokenSource source;
    }
}
