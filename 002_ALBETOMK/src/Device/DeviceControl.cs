/*
 * Coordinates discovery, connection, data exchange and disconnection of peripherals through an
 * IDeviceDriver, and keeps two observable lists: Devices for found or paired devices, and
 * ConnectedDevice, which holds at most one connected device. Driver callbacks and list changes go
 * through Invoke or InvokeAsync, which use the IMainThreadInvoker when one is given. A connection
 * runs on the thread pool under mainLock. The driver connects, the info request may be written and
 * its reply frames parsed through DeviceReadBuffer and DeviceInfo, and then the device moves from
 * Devices to ConnectedDevice and a background read loop raises ReadCallback until a read fails.
 * Disconnection moves the device back into Devices, re-sorts the list and closes the driver link.
 * Free disposes the driver and sets it to null.
 */
using ALBETO.MK.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace ALBETO.MK.Device
{
    /// <summary>
    /// デバイスの通信を制御するクラス
    /// </summary>
    public class DeviceControl : IDeviceControl, INotifyPropertyChanged
    {
        #region Field

        /// <summary>
        /// 選択されたデバイス
        /// </summary>
        private IDevice selectedDevice;

        /// <summary>
        /// 接続の状態
        /// </summary>
        private bool isConnectedSub;

        /// <summary>
        /// Write処理を排他制御するためのロックオブジェクト
        /// </summary>
        private readonly object writeLock = new object();

        /// <summary>
        /// 接続中であることを示すフラグ
        /// </summary>
        private bool isConnecting;

        /// <summary>
        /// 切断中であることを示すフラグ
        /// </summary>
        private bool isDisConnecting;

        /// <summary>
        /// メイン処理を排他制御するためのロックオブジェクト
        /// </summary>
        private readonly object mainLock = new object();

        /// <summary>
        /// 読込データのバッファ
        /// </summary>
        private readonly DeviceReadBuffer buffer = new DeviceReadBuffer();

        /// <summary>
        /// 接続時にデバイスから読込んだデータ
        /// </summary>
        private string readValue = string.Empty;

        /// <summary>
        /// デバイス情報を読込むかどうかを示すフラグ
        /// </summary>
        private bool readDeviceInfoFlag;

        /// <summary>
        /// デバイス情報を再読込するようにするためのフラグ
        /// </summary>
        private bool reloadDeviceInfoFlag;
        #endregion

        #region Property

        /// <summary>
        /// 検出されたデバイスのリスト
        /// ※周辺機器のクラスからアクセスできるように、アクセス修飾子はpublicとしています
        /// </summary>
        public ObservableCollection<IDeviceExtension> Devices { get; private set; } = new ObservableCollection<IDeviceExtension>();

        /// <summary>
        /// 検出され、接続されたデバイスのリスト
        /// ※周辺機器のクラスからアクセスできるように、アクセス修飾子はpublicとしています
        /// </summary>
        public ObservableCollection<IDeviceExtension> ConnectedDevice { get; private set; } = new ObservableCollection<IDeviceExtension>();

        /// <summary>
        /// 最後に接続したデバイス
        /// </summary>
        public IDevice LastConnectedDevice { get; set; }

        /// <summary>
        /// 最後に接続したデバイス情報
        /// </summary>
        public IDeviceInfo LastConnectedDeviceInfo { get; set; }

        /// <summary>
        /// 接続、切断屋本体のインターフェース
        /// </summary>
        private IDeviceDriver DeviceDriver { get; set; }

        /// <summary>
        /// Messageの表示処理
        /// </summary>
        public Action<string, string> Display { private get; set; }

        /// <summary>
        /// 検出したデバイスのフィルター
        /// </summary>
        public IDeviceFilter DeviceFilter { get; set; }

        /// <summary>
        /// ペアリング済のデバイスの数
        /// </summary>
        private int BondedCount => GetBondedDevices().Count();

        /// <summary>
        /// デバイス情報を再読込するかどうかのフラグ　※設定内容によって再読込の必要がないばあいがある
        /// </summary>
        public bool ReloadDeviceInfoFlag
        {
            // Only StartDiscovery's enable-request branch sets this to true, and it is cleared
            // after a connection completes. One discovery that needed the enable request therefore
            // makes the next connection read the device info again.
            get => reloadDeviceInfoFlag;
        }

        /// <summary>
        /// 接続されているかどうか
        /// </summary>
        public bool IsConnected
        {
            // Both the driver link and isConnectedSub must be true. isConnectedSub is set only
            // after the info exchange and DeviceConnected, and it is cleared before the driver
            // disconnects, so during those steps the driver can be connected while this still
            // reads false. It returns false once Free has set DeviceDriver to null.
            get => (DeviceDriver?.IsConnected ?? false) && isConnectedSub;
        }

        /// <summary>
        /// デバイスを検出中かどうか
        /// </summary>
        public bool IsDiscovering
        {
            // The value is read live from the driver and has no backing field, so
            // DiscoveryStartedCallback and DiscoveryFinishedCallback raise its change notification
            // by name.
            get => DeviceDriver?.IsDiscovering ?? false;
        }

        /// <summary>
        /// 通信可能な状態であるかどうか （Bluetoothの場合ON/OFFを切り替えられる）
        /// </summary>
        public bool IsEnabled
        {
            get => DeviceDriver?.IsEnabled ?? false;
        }

        /// <summary>
        /// 別スレッドからUIメインスレッドに戻る必要があるフラグ
        /// </summary>
        public bool InvokeRequired => DeviceDriver?.InvokeRequired ?? false;

        /// <summary>
        /// Bluetoothの機能が使用可能であるか
        /// </summary>
        public bool IsBluetoothSupported => DeviceDriver?.IsBluetoothSupported ?? false;

        /// <summary>
        /// 接続中であるかどうかのフラグ
        /// ※このフラグはプロパティの変更通知を行わないので、OnPropertyChangedで変更通知するのではなくSetPropertyを用いて変更通知を行う
        /// </summary>
        public bool IsConnecting { get => isConnecting; private set => SetProperty(ref isConnecting, value); }

        /// <summary>
        /// 切断中であるかどうかのフラグ
        /// ※このフラグはプロパティの変更通知を行わないので、OnPropertyChangedで変更通知するのではなくSetPropertyを用いて変更通知を行う
        /// </summary>
        public bool IsDisConnecting { get => isDisConnecting; private set => SetProperty(ref isDisConnecting, value); }

        /// <summary>
        /// 検出したデバイスから選択されたデバイスを取得する
        /// </summary>
        public IDevice SelectedDevice
        {
            get => selectedDevice;
            set
            {
                // A null value, a null address or an empty Devices list leaves the current
                // selection as it is. Otherwise, an address with no match in Devices sets the
                // selection to null.
                if (value?.Address != null && Devices != null && Devices.Count > 0)
                {
                    // The entry from Devices is stored rather than value, so SelectedDevice is an
                    // IDeviceExtension, which ConnectAsync and Connection test for. The local
                    // variable shadows the field, hence this.selectedDevice below.
                    var selectedDevice = Devices.FirstOrDefault(d => d.Address == value.Address);
                    SetProperty(ref this.selectedDevice, selectedDevice);
                }
            }
        }

        /// <summary>
        /// 接続時にデバイスから読込んだデータ
        /// </summary>
        public string ReadValue
        {
            get => readValue;
            // This is assigned from the read task. The notification goes through Invoke, so with
            // an invoker it is raised on the UI thread.
            private set => SetProperty(ref readValue, value);
        }

        /// <summary>
        /// 接続時にデバイスから情報を読込むかどうかを示すフラグ
        /// </summary>
        public bool ReadDeviceInfoFlag
        {
            get => readDeviceInfoFlag;
            // Only Connect reads this flag. When it is false, no info request is written and
            // LastConnectedDeviceInfo is reported instead, which is null before the first
            // successful connection.
            set => SetProperty(ref readDeviceInfoFlag, value);
        }

        /// <summary>
        /// UIメインスレッドへ戻るためのクラス
        /// </summary>
        private IMainThreadInvoker Invoker { get; set; }

        /// <summary>
        /// 受信に失敗したかどうかのフラグ
        /// </summary>
        private bool ReadFailFlag { get; set; }
        #endregion

        #region Event
        // ※周辺機器の実装クラスなどから各イベントを登録したとき、これらイベントはUIメインスレッドを使用するので
        // 　各イベントハンドラでUI操作する場合は、UIメインスレッドでUI操作するように処理すること
        // ※イベント発火時に中で各メソッドをawait指定して呼出しているので、例外処理を使用する場合は、
        // 　イベント内でtry～catch文を書くか、余計なことは処理せず、evntを統括する上位処理で例外処理すること

        /// <summary>
        /// Bluetoothデバイス検出時の通知のイベント
        /// </summary>
        public event Action<IDevice> BluetoothDeviceFound;

        /// <summary>
        /// USBデバイス検出時の通知のイベント
        /// </summary>
        public event Action<IDevice> UsbDeviceFound;

        /// <summary>
        /// デバイス検出開始時通知のイベント
        /// </summary>
        public event Action DiscoveryStarted;

        /// <summary>
        /// デバイス検出時終了の通知のイベント
        /// </summary>
        public event Action DiscoveryFinished;

        /// <summary>
        /// デバイスへ送信成功時の通知のイベント
        /// </summary>
        public event Action<string> WriteCallback;

        /// <summary>
        /// デバイスから受信成功時の通知のイベント
        /// </summary>
        public event Action<string> ReadCallback;

        /// <summary>
        /// デバイス接続成功時の通知のイベント
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceConnected;

        /// <summary>
        /// デバイス接続中の通知のイベント
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceConnecting;

        /// <summary>
        /// デバイス切断成功時の通知のイベント
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceDisConnected;

        /// <summary>
        /// デバイス切断中の通知のイベント
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceDisConnecting;

        /// <summary>
        /// デバイスとの通信エラー発生の通知のイベント
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceConnectionError;

        /// <summary>
        /// デバイスリスト更新完了の通知のイベント
        /// </summary>
        public event EventHandler<EventArgs> DeviceListLoaded;

        /// <summary>
        /// デバイス検出成功時のコールバック（Bluetooth用 ※メインのスレッドから実行されます）
        /// </summary>
        /// <param name="device"></param>
        private void DeviceFoundCallback(IDevice device)
        {
            // ※委譲呼出先（InvokeCallback）はUIメインスレッドで動かすことを期待しているので
            // UIメインスレッドで動かすようにする
            Invoke(() =>
            {
                // 重複チェック
                if (!Devices.Any(d => d.Address == device.Address))
                {
                    // 検出したデバイス名の調整
                    this.Convert(device);

                    // バーコードリーダーなど検出してはならないデバイスでないかチェック
                    if (IsValid(device))
                    {
                        // 一覧に追加する
                        Devices.Add(new Bluetooth.BtDeviceExtension(device, Invoker));

                        // 検出成功を通知
                        BluetoothDeviceFound?.Invoke(device);
                    }
                }
            });
        }

        /// <summary>
        /// デバイス検出成功時のコールバック（Usb用 ※メインのスレッドから実行されます）
        /// </summary>
        /// <param name="device"></param>
        private void BackgroundFoundCallback(IDevice device)
        {
            // ※委譲呼出先（InvokeCallback）はUIメインスレッドで動かすことを期待しているので
            // UIメインスレッドで動かすようにする
            Invoke(() =>
            {
                // 重複チェック
                if (!Devices.Any(d => d.Address == device.Address))
                {
                    // 検出したデバイス名の調整
                    this.Convert(device);

                    // バーコードリーダーなど検出してはならないデバイスでないかチェック
                    if (IsValid(device))
                    {
                        // 一覧に追加する
                        Devices.Add(new Usb.UsbDeviceExtension(device, Invoker));

                        // 検出成功を通知
                        UsbDeviceFound?.Invoke(device);
                    }
                }
            });
        }

        /// <summary>
        /// デバイス検出開始時のコールバック（※メインのスレッドから実行されます）
        /// </summary>
        private void DiscoveryStartedCallback()
        {
            // IsDiscovering has no setter, so its change is announced here. The notification is
            // posted through Invoke, while DiscoveryStarted is raised directly on the calling
            // thread.
            OnPropertyChanged("IsDiscovering");

            // デバイス検出開始を通知
            DiscoveryStarted?.Invoke();
        }

        /// <summary>
        /// デバイス検出終了時のコールバック（※メインのスレッドから実行されます）
        /// </summary>
        private void DiscoveryFinishedCallback()
        {
            OnPropertyChanged("IsDiscovering");

            // デバイス検出終了を通知
            DiscoveryFinished?.Invoke();
        }

        /// <summary>
        /// 周辺機器を取り外した場合に呼び出されるコールバック
        /// ※メインのスレッドから実行されます
        /// </summary>
        /// <param name="device">取り外したデバイス</param>
        private async void BackgroundRemoveCallback(IDevice device)
        {
            // Removing the device that is ConnectedDevice[0] is held back, polling every 100 ms.
            // Once DisConnection has cleared ConnectedDevice, the entry it put back into Devices
            // is removed here. Any other device is removed at once.
            while (ConnectedDevice.Count > 0 && device.Address == ConnectedDevice[0].Address)
            {
                await Task.Delay(100);
            }

            RemoveDeviceAtList(device);
        }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// ※生成時に設定用のメソッドを呼び出しているので、代入する際にできるかぎり荷重性を下げています
        /// </summary>
        /// <param name="deviceDriver">本体デバイスのドライバのインスタンス</param>
        /// <param name="machineID">Bluetoothの場合のMACアドレスの最小値と最大値</param>
        /// <param name="invoker">UIメインスレッドへ復帰するためのIMainThreadInvoker</param>
        /// <param name="deviceFilter">検出した機器のフィルタリング用</param>
        public DeviceControl(IDeviceDriver deviceDriver, IMachineID machineID, IMainThreadInvoker invoker = null, IDeviceFilter deviceFilter = null)
        {
            // The background callbacks use Invoker and DeviceFilter, so both are set before the
            // registration below.
            DeviceDriver = deviceDriver;
            Invoker = invoker;
            DeviceFilter = deviceFilter;

            // Devices reported through this callback become UsbDeviceExtension entries from
            // construction on, without StartDiscovery. With a null driver nothing is registered.
            DeviceDriver?.RegisterBackgroundDiscoveryCallback(BackgroundFoundCallback, BackgroundRemoveCallback,
                machineID);
        }

        /// <summary>
        /// デバイスの検出 ※バックグランド処理（非同期）で動作します
        /// </summary>
        public void StartDiscovery()
        {
            /*
                メインスレッド以外から呼ばれた場合は、メインスレッドで動かす
               ※iOSでは、メインスレッド以外から使用するとエラーとなりアプリケーションが終了してしまう
            */
            if (InvokeRequired)
            {
                // Off the UI thread, the search waits until the driver runs the enable-request
                // callback, and only this path sets reloadDeviceInfoFlag. On the UI thread,
                // SearchDevice runs at once without the enable request.
                EnableBluetooth(() =>
                {
                    // Bluetoothが使用可能な場合は、デバイス情報を再読込みするフラグを更新
                    reloadDeviceInfoFlag = true;
                    SearchDevice();
                });
                return;
            }
            SearchDevice();
        }

        /// <summary>
        /// デバイスの検出停止
        /// </summary>
        public void StopDiscovery()
        {
            // This does nothing after Free, because the driver is then null.
            DeviceDriver?.StopDiscovery();
        }

        /// <summary>
        /// 接続　※このメソッドは外部からバックグランド処理で動かすときに使用します
        /// </summary>
        public async void Connect()
        {
            // Because this is async void, the caller cannot await it. Connect(IDeviceExtension)
            // catches its own failures, so a failed connection shows only as IsConnected staying
            // false.
            await ConnectAsync();
        }

        /// <summary>
        /// 切断　※このメソッドは外部からバックグランド処理で動かすときに使用します
        /// </summary>
        public async void DisConnect()
        {
            // ReadLoop uses this fire-and-forget form, so the read task does not wait for the
            // disconnect sequence.
            await DisConnectAsync();
        }

        /// <summary>
        /// 接続　※このメソッドは外部から同期処理で動かすときに使用します
        /// </summary>
        public async Task ConnectAsync()
        {
            // Only a Bluetooth selection made off the UI thread waits for the enable request. A
            // USB or null selection, or a call on the UI thread, goes straight to Connection,
            // which does nothing when nothing is selected.
            if (InvokeRequired && SelectedDevice is Bluetooth.BtDeviceExtension)
            {
                // The driver runs the callback once the user has answered; the connection is
                // awaited after it, so ConnectAsync ends when the connection does.
                var answered = new TaskCompletionSource<bool>();
                EnableBluetooth(() =>
                {
                    // SetResult can succeed only once, so the driver must run this callback
                    // exactly once. If it never runs, ConnectAsync never completes.
                    answered.SetResult(true);
                });
                await answered.Task;
                await Connection();
            }
            else
            {
                await Connection();
            }
        }

        /// <summary>
        /// 切断　※このメソッドは外部から同期処理で動かすときに使用します
        /// </summary>
        public async Task DisConnectAsync()
        {
            // A call made while another disconnect is running returns at once, without waiting for
            // that disconnect.
            if (!IsDisConnecting)
            {
                IsDisConnecting = true;
                // Cleared even when DisConnection throws (ConnectedDevice[0] throws when the list
                // is empty), so a later DisConnectAsync still runs.
                try
                {
                    await DisConnection();
                }
                finally
                {
                    IsDisConnecting = false;
                }
            }
        }

        /// <summary>
        /// 指定したデバイスをリストから削除する
        /// </summary>
        /// <param name="device"></param>
        private void RemoveDeviceAtList(IDevice device)
        {
            // ※委譲呼出先（InvokeCallback）はUIメインスレッドで動かすことを期待しているので
            // UIメインスレッドで動かすようにする
            Invoke(() =>
            {
                // 一覧からデバイスを削除する
                if (Devices.Any(d => d.Address == device.Address))
                {
                    var removeDevice = Devices.FirstOrDefault(d => d.Address == device.Address);
                    // Matching by address lets callers pass a different object for the same
                    // device, such as ConnectedDevice[0] or an IDevice from the driver. Only the
                    // first match is removed.
                    Devices.Remove(removeDevice);
                }
            });
        }

        /// <summary>
        /// ペアリング済のデバイスをすべて読込む　※時間がかかる処理はスレッドプールに入れて動かさないように
        /// </summary>
        public void LoadBondedDevices()
        {
            // 他端末接続待機中は動かさないように
            if (!IsConnecting)
            {
                /*
                    メインスレッド以外から呼ばれた場合は、メインスレッドで動かす
                   ※iOSでは、メインスレッド以外から使用するとエラーとなりアプリケーションが終了してしまう
                */
                if (InvokeRequired)
                {
                    // Off the UI thread, the load waits for the enable-request callback and is not
                    // awaited, so this method returns before Devices is refilled. DeviceListLoaded
                    // marks the end of the load.
                    EnableBluetooth(() =>
                    {
                        Invoke(DetectBonded);
                    });
                    return;
                }
                // On the UI thread, Wait blocks until DetectBonded has run.
                InvokeAsync(DetectBonded).Wait();
            }
        }

        /// <summary>
        /// ペアリング済のデバイスを取得する
        /// </summary>
        private IEnumerable<IDevice> GetBondedDevices()
        {
            // The sequence is lazy: each enumeration calls the driver again and reruns Convert and
            // IsValid, so every BondedCount read and every DetectBonded call queries the driver
            // afresh. Convert renames the driver's objects in place. Without a driver an empty
            // list is returned.
            return DeviceDriver?.GetBondedDevices()
                .Select(d => Convert(d))
                .Where(d => IsValid(d)) ?? new List<IDevice>();
        }

        /// <summary>
        /// 書込み　※同期処理で動く
        /// </summary>
        /// <param name="value">送信する命令</param>
        /// <returns>送信の結果（Trueの場合は成功）</returns>
        public bool Write(string value)
        {
            // 他端末接続中にバックグランド処理から他端末へ送信させないように
            lock (writeLock)
            {
                var result = false;
                // writeLock lets only one Write run at a time. The body runs on the thread pool
                // and Wait blocks this thread until it ends, so result is final before it is
                // returned.
                Task.Run(() =>
                {
                    try
                    {
                        // A released driver (Free) cannot write, like a closed link.
                        if (DeviceDriver?.CanWrite ?? false)
                        {
                            DeviceDriver?.Write(value);
                            // WriteCallback runs on its own task and is not awaited. It may run
                            // after Write has returned, and its exceptions do not reach Write.
                            Task.Run(() => WriteCallback?.Invoke(value));
                            result = true;
                        }
                        else
                        {
                            throw new IOException();
                        }
                    }
                    catch (IOException)
                    {
                        // Only IOException maps to false. Any other exception from the driver
                        // comes out of Wait as an AggregateException.
                        result = false;
                    }
                }).Wait();
                return result;
            }
        }

        /// <summary>
        /// 読込み　※非同期処理で動く
        /// </summary>
        /// <returns>本体機器から読込んだメッセージ</returns>
        private string Read()
        {
            try
            {
                // Without a readable link, an IOException is thrown, which ReadLoop treats as a
                // lost connection. After Free, DeviceDriver is null, so a NullReferenceException
                // takes ReadLoop's general catch instead and the loop ends without a disconnect.
                if (DeviceDriver.CanRead)
                {
                    return DeviceDriver.Read();
                }

                // 切断中は例外を送出する
                throw new IOException();
            }
            catch (Exception)
            {
                // 切断中はエラーが発生するため、呼び出し側へスローする
                throw;
            }
        }

        /// <summary>
        /// 受信を開始する
        /// </summary>
        private void StartRead()
        {
            // The task runs on the default scheduler and is not kept. ReadLoop catches every
            // exception itself.
            Task task = new Task(ReadLoop);
            task.Start();
        }

        /// <summary>
        /// 受信処理
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                // The loop ends only when an exception leaves OnRead, in practice from Read.
                while (true)
                {
                    OnRead();
                }
            }
            catch (IOException)
            {
                // 切断中はメソッド内で例外が発生するのでメソッドを終了させる
                if (ConnectedDevice.Count > 0 && DeviceDriver != null)
                {
                    // The flag makes DisConnection raise DeviceConnectionError after
                    // DeviceDisConnected.
                    ReadFailFlag = true;
                    DisConnect();
                }
            }
            catch (Exception)
            {
                // 受信エラーが発生しても処理なし
            }

            // OnRead runs on the read task, so ReadCallback handlers run off the UI thread. Only
            // ReadValue's notification goes through Invoke.
            void OnRead()
            {
                // データを読込む
                var value = Read();

                // ※端末によっては、直前に送信した命令の戻り値が、受信の戻り値に影響しないように、ほんの少し待たせると直前に送信した命令の戻り値は現れなくなる
                Task.Delay(100).Wait();

                // Empty reads are dropped without changing ReadValue or calling ReadCallback.
                if (value.Length > 0)
                {
                    ReadValue = value;
                    try
                    {
                        // Handler exceptions are swallowed, so a failing handler does not end the
                        // read loop.
                        ReadCallback?.Invoke(ReadValue);
                    }
                    catch (Exception)
                    {
                        // 受信のコールバックでエラーが発生しても処理なし
                    }
                }
            }
        }

        /// <summary>
        /// デバイス情報（MACアドレスなど）を読込む
        /// </summary>
        /// <param name="deviceInfo">格納するデバイス情報</param>
        private void ReadDeviceInfo(IDeviceInfo deviceInfo)
        {
            // 完全なデータが取得できないケースでは、接続状態に戻るために切断させる
            Timer timer = new Timer(5000)
            {
                AutoReset = false
            };
            // The timer fires once after 5000 ms. If the three values are still incomplete by
            // then, it closes the driver link, so a Read that then fails ends the loop with an
            // exception that Connect catches. The handler runs on a thread-pool thread.
            timer.Elapsed += (sender, e) =>
            {
                if (!deviceInfo.HasCompleteData)
                {
                    DeviceDriver.DisConnect();
                }
            };
            timer.Start();

            // Clearing the buffer first drops leftovers from earlier traffic, so frames are taken
            // only from what is read after the request.
            try
            {
                // 以前のデータを破棄
                buffer.Clear();

                // データが揃うまで読込み続ける
                while (!deviceInfo.HasCompleteData)
                {
                    // デバイスから読込んだデータを追加する
                    var value = Read();

                    // ※端末によっては、直前に送信した命令の戻り値が、受信の戻り値に影響しないように、ほんの少し待たせると直前に送信した命令の戻り値は現れなくなる
                    Task.Delay(100).Wait();

                    // データをバッファに追加する
                    buffer.PushBack(value);

                    // バッファの先頭から1件分のデータが揃うまで読込み続ける
                    while (buffer.IsCompleted)
                    {
                        // One read can hold several frames. Each complete frame is taken in order,
                        // and a trailing partial frame stays in the buffer until the next Read
                        // completes it.
                        var readString = buffer.PopFront();
                        // The TryParse result is ignored, so frames it does not recognise are
                        // dropped. A malformed frame can make Substring throw, which Connect's
                        // general catch receives.
                        deviceInfo.TryParse(readString);
                    }
                }

                // The timer is stopped on success, so its pending check cannot close the link that
                // is now in use.
                timer?.Stop();
                timer?.Dispose();
                timer = null;
            }
            catch (IOException)
            {
                // The timer is also stopped before rethrowing, so it cannot fire later against
                // another connection.
                timer?.Stop();
                timer?.Dispose();
                throw;
            }
        }
        
        /// <summary>
        /// Bluetoothを有効化する
        /// </summary>
        public void EnableBluetooth(Action InvokeCallback)
        {
            // There is no null check here, so this throws after Free. The driver decides when
            // InvokeCallback runs.
            DeviceDriver.RequestEnableBluetoothAndInvoke(InvokeCallback);
        }

        /// <summary>
        /// 不要になったデバイスを置き換えるためにインターフェース以外のクラスの参照を消す
        /// </summary>
        public void Free()
        {
            // 他の処理が並行して動かなくなるようにロックをかける
            lock (mainLock)
            {
                // ドライバの参照カウントを減らす
                DeviceDriver?.Dispose();
                // After this, Write returns false, and every member that uses DeviceDriver without
                // ?. throws, including Read, EnableBluetooth and Connect.
                DeviceDriver = null;
            }
        }

        /// <summary>
        /// デバイスを追加してよいかどうか判定する
        /// </summary>
        /// <param name="device">判定対象のデバイス</param>
        /// <returns>追加してよいかどうか　true:追加する</returns>
        private bool IsValid(IDevice device)
        {
            // With no filter, every device is accepted.
            return DeviceFilter?.IsValid(device) ?? true;
        }

        /// <summary>
        /// デバイス名を変換する
        /// </summary>
        /// <param name="device"></param>
        /// <returns>変換したデバイス</returns>
        private IDevice Convert(IDevice device)
        {
            // Renames the passed object in place and returns the same instance. A null result from
            // the filter keeps the old name.
            device.Name = DeviceFilter?.Convert(device.Name) ?? device.Name;
            return device;
        }

        /// <summary>
        /// 別スレッドからUIメインスレッドに戻る必要がある場合、UIメインスレッドへ復帰する
        /// </summary>
        /// <param name="action"></param>
        private void Invoke(Action action)
        {
            // Without an invoker, the action runs synchronously on the calling thread, so list
            // changes and handlers may then run off the UI thread.
            if (Invoker == null)
            {
                // UIメインスレッドに復帰できない場合は、そのまま動かす
                action.Invoke();
            }
            else
            {
                // UIメインスレッドに復帰する場合は、そちらで動かす
                Invoker.Invoke(action);
            }
        }

        /// <summary>
        /// 別スレッドからUIメインスレッドに戻る必要がある場合、UIメインスレッドへ復帰する
        /// </summary>
        /// <param name="action"></param>
        private async Task InvokeAsync(Action action)
        {
            // This follows the same rule as Invoke. The returned task completes when the invoker's
            // task completes.
            if (Invoker == null)
            {
                // UIメインスレッドに復帰できない場合は、そのまま動かす
                action.Invoke();
            }
            else
            {
                // UIメインスレッドに復帰する場合は、そちらで動かす
                await Invoker.InvokeAsync(action);
            }
        }
        #region implements INotifyPropertyChanged

        /// <summary>
        /// 値変更されたときに通知するイベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 値変更されたときに通知する
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnPropertyChanged(string propertyName, [CallerMemberName] string caller = "")
        {
            Invoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        /// <summary>
        /// 値変更されたときに通知するプロパティを指定して変更通知する
        /// ※このメソッドはプロパティの変更通知を行わないプロパティを変更するのに使用します
        ///     通知する場合は、OnPropertyChangedを使用してください
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="backingStore"></param>
        /// <param name="value"></param>
        /// <param name="propertyName"></param>
        protected void SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "")
        {
            // There is no equality check, so every assignment raises PropertyChanged, even when
            // the value is unchanged.
            backingStore = value;
            OnPropertyChanged(propertyName);
        }

        #endregion

        private void SearchDevice()
        {
            // These three callbacks are how found devices reach Devices and how IsDiscovering
            // notifications are raised during a search.
            DeviceDriver?.StartDiscovery(DeviceFoundCallback, DiscoveryStartedCallback, DiscoveryFinishedCallback);
        }

        private async Task Connection()
        {
            // ※マルチスレッドで動かす
            await Task.Run(() =>
            {
                // 他デバイスとの接続、またはメソッド実行済みにしたくない（なぜなら同じ端末に接続を行った場合に二重登録するから）
                if (!IsConnecting)
                {
                    // The flag is set before mainLock is taken, so LoadBondedDevices, which skips
                    // while IsConnecting is true, stays out for the whole attempt.
                    IsConnecting = true;
                    // Free takes mainLock too, so the driver cannot be disposed during a
                    // connection attempt.
                    lock (mainLock)
                    {
                        // SelectedDevice holds an entry from Devices (see its setter), so this
                        // pattern fails only when nothing is selected.
                        if (SelectedDevice is IDeviceExtension trieDevice)
                        {
                            trieDevice.IsConnectionChanging = true;

                            // Connect catches its own exceptions, so the flags below are reset
                            // after a failed attempt as well.
                            Connect(trieDevice);

                            trieDevice.IsConnectionChanging = false;
                        }
                    }
                    IsConnecting = false;
                }
            });
        }

        /// <summary>
        /// スレッドプールから動かされ、接続に成功した場合は、バックグランド処理で読込みを開始する
        /// </summary>
        /// <param name="device">接続する機器</param>
        /// <returns>結果</returns>
        private void Connect(IDeviceExtension device)
        {
            // A new DeviceInfo is created for each attempt, and DeviceConnecting receives it while
            // it is still empty.
            try
            {
                // デバイス情報（MachineID・SerialNumber・FirmWareVersion）を格納
                IDeviceInfo deviceInfo = new DeviceInfo();

                // デバイス接続前に接続中イベント発生
                DeviceConnecting?.Invoke(this, new DeviceEventArgs(device.Device, deviceInfo));

                // デバイス検出中ならば検出停止
                if (IsDiscovering)
                {
                    DeviceDriver.StopDiscovery();
                }

                // デバイス接続
                DeviceDriver.Connect(device);

                // The driver call can return without a link. Throwing sends that case to the catch
                // below, so DeviceConnecting is then the only event raised.
                if (DeviceDriver?.IsConnected != true)
                {
                    throw new IOException("Device not connected.");
                }

                // デバイス情報を読込む
                // 下記に該当する場合は、デバイス情報を再度取得
                if (ReadDeviceInfoFlag && (reloadDeviceInfoFlag || device.GetType() == typeof(Usb.UsbDeviceExtension) ||
                    LastConnectedDevice?.Address != device.Address || LastConnectedDeviceInfo?.HasCompleteData != true))
                {
                    // デバイス情報を要求
                    Write(MachineCommand.RequestDeviceInfomation);

                    // デバイスから情報を読込む
                    ReadDeviceInfo(deviceInfo);

                    // デバイスから連続して受信すると、実際より大きい値がInputStreamから読込まれるデータに含められてしまうので、少し間隔を空ける
                    Task.Delay(1000).Wait();
                }
                else
                {
                    // The info request above runs only when ReadDeviceInfoFlag is set and at least
                    // one of these holds: reloadDeviceInfoFlag is set, the device is USB, the
                    // address differs from the last one, or the cached info is incomplete. A
                    // reconnect to the last Bluetooth device with complete cached info therefore
                    // reuses the cache here, while every USB connect reads again. With the flag
                    // off this branch is always taken.
                    deviceInfo = LastConnectedDeviceInfo;
                }

                // DeviceConnected is raised before isConnectedSub is set and before the read loop
                // starts, so handlers see IsConnected as false and get no ReadCallback yet. Their
                // exceptions are swallowed.
                try
                {
                    // デバイス接続成功の通知を行う
                    DeviceConnected?.Invoke(this, new DeviceEventArgs(device.Device, deviceInfo));
                }
                catch (Exception)
                {
                    // 接続成功通知処理でエラーが発生しても処理なし
                }

                // The link is checked again because the info exchange or the 5000 ms timer may
                // have closed it. In that case nothing further happens here, even though
                // DeviceConnected has already been raised.
                if (DeviceDriver?.IsConnected == true)
                {
                    // 通信レベルでの接続フラグON
                    isConnectedSub = true;

                    // The extension object is stored, and the next Connect compares its Address
                    // with the new device's.
                    LastConnectedDevice = device;
                    LastConnectedDeviceInfo = deviceInfo;

                    OnPropertyChanged("IsConnected");

                    // Cleared here so that later connections to the same device can reuse the
                    // cached info.
                    reloadDeviceInfoFlag = false;

                    // The list is filled before the read loop starts, because ReadLoop reports a
                    // failed read only while ConnectedDevice is non-empty.
                    SetConnectDeviceList(device);

                    StartRead();
                }
            }
            catch (Exception)
            {
                // 通信レベルでの接続フラグOFF
                isConnectedSub = false;

                // 接続済みであれば切断させる
                if (DeviceDriver?.IsConnected == true)
                {
                    // Every failure ends here without raising an event. The link is closed if it
                    // is open, and isConnectedSub stays false.
                    DeviceDriver?.DisConnect();
                }
            }
        }

        /// <summary>
        /// 接続したデバイスを接続リストに設定し、検出リストから削除する
        /// </summary>
        /// <param name="device">リストへ追加する機器</param>
        private void SetConnectDeviceList(IDeviceExtension device)
        {
            // Wait blocks the pool thread until the UI-side update is done. ConnectedDevice then
            // holds only this device, and RemoveDeviceAtList removes its entry from Devices by
            // address.
            InvokeAsync(() =>
            {
                // 接続リストを空にする
                ConnectedDevice.Clear();

                // 接続リストへデバイスを追加
                ConnectedDevice.Add(device);

                // 検出リストから接続済デバイスを削除
                RemoveDeviceAtList(device);
            }).Wait();
        }

        private async Task DisConnection()
        {
            // This starts on the thread pool and reads ConnectedDevice[0] there, so it needs a
            // connected device.
            await Task.Run(async () =>
            {
                // 接続済みデバイスの参照
                var connectedDevice = ConnectedDevice[0];

                // 設定変更中フラグをON
                connectedDevice.IsConnectionChanging = true;

                // デバイス切断前にイベント発火
                DeviceDisConnecting?.Invoke(this, new DeviceEventArgs(connectedDevice.Device, LastConnectedDeviceInfo));

                // コントローラが応答を返すのをまたないと、次の送信に飛んで相手側感応が送信2回目は受信によって崩れる
                await Task.Delay(1000);

                // 通信レベルのコネクション解除
                isConnectedSub = false;

                // isConnectedSub is cleared after the 1000 ms wait and before the driver is
                // closed, so IsConnected reads false from here on while the driver may still be
                // connected.
                OnPropertyChanged("IsConnected");


                // Wait holds this task until the list update and all the events below are done, so
                // DisConnectAsync completes after them.
                InvokeAsync(() =>
                {
                    // 設定変更中フラグをOFF
                    connectedDevice.IsConnectionChanging = false;

                    // 検出リストの先頭へデバイスを登録する
                    Devices.Insert(0, ConnectedDevice[0]);

                    // ペアリング済のデバイスのみを並び替えてペアリング未済のデバイスは補う
                    SortDevieces();

                    // 接続リストを初期化
                    ConnectedDevice.Clear();


                    // The driver is closed after ConnectedDevice is cleared, so when the read
                    // loop's read then fails, it finds the list empty and neither sets
                    // ReadFailFlag nor starts a second disconnect.
                    DeviceDriver?.DisConnect();

                    // デバイスから切断成功したときにイベント発火
                    DeviceDisConnected?.Invoke(this, new DeviceEventArgs(connectedDevice.Device, LastConnectedDeviceInfo));

                    // Only ReadLoop sets this flag, so only a disconnect caused by a failed read
                    // raises DeviceConnectionError. The flag is then reset.
                    if (ReadFailFlag)
                    {
                        DeviceConnectionError?.Invoke(this, new DeviceEventArgs(connectedDevice.Device, LastConnectedDeviceInfo));
                        ReadFailFlag = false;
                    }
                }).Wait();
            });
        }

        /// <summary>
        /// リストを接続済デバイス・ペアリング済デバイス・ペアリング未済デバイスの順番に並び替える
        /// </summary>
        private void SortDevieces()
        {
            List<IDevice> bondedList = new List<IDevice>();
            List<IDevice> unBondedList;

            // ペアリング済デバイスリストの作成
            // The driver may list more paired devices than Devices holds (paired since the list
            // was loaded), so the count is bounded by Devices.
            for (int index = 0; index < BondedCount && index < Devices.Count; index++)
            {
                // The paired devices are assumed to be the first BondedCount entries. After
                // Insert(0, ...), the returned device is one of them and is sorted in with them.
                // Example: BondedCount 2 and Devices [C, P, U] give C and P in sorted order,
                // followed by U unchanged. BondedCount calls the driver on every loop test.
                bondedList.Add(Devices[index]);
            }
            // Sorting by runtime type name puts BtDeviceExtension entries before
            // UsbDeviceExtension ones, and then orders by Name within each type.
            unBondedList = bondedList
                            .OrderBy(d => d.GetType().Name)
                            .ThenBy(d => d.Name)
                            .ToList();

            // ペアリング未済のリストへ追加
            for (int index = BondedCount; index < Devices.Count; index++)
            {
                // This loop starts at BondedCount, so when BondedCount is at least Devices.Count,
                // nothing is added here.
                unBondedList.Add(Devices[index]);
            }

            // 接続しなかったデバイスを並び替える
            Devices.Clear();
            // The ObservableCollection raises one Reset for Clear and one Add per item.
            unBondedList.ForEach(d => Devices.Add(d as IDeviceExtension));
        }

        /// <summary>
        /// ペアリング済のデバイスを検出してリストに表示する。または、Bluetoothの端末検出を行っていれば、それを停止させる
        /// </summary>
        private void DetectBonded()
        {
            var result = GetBondedDevices();

            // ToList yields a List<IDeviceExtension>, so the pattern matches whenever every device
            // maps.
            if (result?.Select(d =>
                    {
                        // Bluetoothとして動かす
                        if (d.GetType() == typeof(Bluetooth.BtDevice))
                        {
                            // The exact runtime type chooses the wrapper, so a subclass of either
                            // type reaches the throw.
                            return new Bluetooth.BtDeviceExtension(d, Invoker) as IDeviceExtension;
                        }
                        // USBとして動かす
                        else if (d.GetType() == typeof(Usb.UsbDevice))
                        {
                            return new Usb.UsbDeviceExtension(d, Invoker) as IDeviceExtension;
                        }

                        // The exception is thrown while ToList enumerates, so Devices stays
                        // untouched and DeviceListLoaded is not raised.
                        throw new ArgumentException("loadBondedDevices");
                    }
                ).OrderBy(d => d.GetType().Name).ThenBy(d => d.Name)
                .ToList() is List<IDeviceExtension> bondedDevices)
            {
                // デバイス検出中ならば検出停止
                if (IsDiscovering)
                {
                    DeviceDriver?.StopDiscovery();
                }

                // 一覧を更新
                Devices.Clear();
                // Clearing first drops every discovered unpaired device, so the list then holds
                // only the paired devices, in the order built above.
                bondedDevices.ForEach(d =>
                {
                    Devices.Add(d);
                });

                // 既にリストに追加しているデバイス情報が古い可能性があるので、接続リストのデバイスをリストから削除
                if (ConnectedDevice.Count != 0)
                {
                    // Matching is by address, so the driver's entry for the connected device is
                    // removed and that device is not shown in both lists.
                    RemoveDeviceAtList(ConnectedDevice[0]);
                }

                // ペアリング済デバイス一覧更新の通知
                DeviceListLoaded?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
