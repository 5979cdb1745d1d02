using ALBETO.MK.Utils;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ALBETO.MK.Device.Bluetooth
{
    /// <summary>
    /// デバイスのInterface定義
    /// </summary>
    public class BtDeviceExtension : IDeviceExtension, INotifyPropertyChanged
    {
        /// <summary>
        /// UIメインスレッドへ戻るためのクラス
        /// </summary>
        private IMainThreadInvoker Invoker { get; set; }

        /// <summary>
        /// デバイス情報
        /// </summary>
        private readonly BtDevice device;

        /// <summary>
        /// 接続/切断中かどうかを表すインディケータ
        /// ※このフラグはプロパティの変更通知を行わない
        /// </summary>
        private bool isConnectionChanging;

        /// <summary>
        /// アプリケーションが外部保存する情報
        /// </summary>
        private object tag;

        /// <summary>
        /// Peripheralを返却するコンストラクタ
        /// </summary>
        /// <param name="device"></param>
        public BtDeviceExtension(string name, string address, IMainThreadInvoker invoker)
        {
            // Wraps a new BtDevice copy. Renaming through this extension does not change the
            // device it was built from.
            device = new BtDevice(name, address);
            Invoker = invoker;
        }

        /// <summary>
        /// Peripheralを返却するコンストラクタ
        /// </summary>
        /// <param name="device"></param>
        public BtDeviceExtension(IDevice device, IMainThreadInvoker invoker) :
            this(device.Name, device.Address, invoker)
        { }

        /// <summary>
        /// デバイスを返却するプロパティ
        /// </summary>
        public IDevice Device => device;

        /// <summary>
        /// デバイスのアドレス
        /// </summary>
        public string Address { get => device?.Address; set { this.device.Address = value; OnPropertyChanged(); } }

        /// <summary>
        /// デバイスの名前
        /// </summary>
        public string Name { get => device?.Name; set { this.device.Name = value; OnPropertyChanged(); } }

        /// <summary>
        /// 接続/切断中を示すインディケータ
        /// ※このフラグはプロパティの変更通知を行わないので、OnPropertyChangedで変更通知するのではなくSetPropertyを用いて変更通知を行う
        /// </summary>
        public bool IsConnectionChanging { get => isConnectionChanging; set => SetProperty(ref isConnectionChanging, value); }

        /// <summary>
        /// アプリケーションが外部保存する情報
        /// </summary>
        public object Tag { get => tag; set => SetProperty(ref tag, value); }

        #region implements INotifyPropertyChanged

        /// <summary>
        /// 値変更されたときに通知するイベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 値変更されたときに通知する
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no invoker, PropertyChanged is never raised, unlike DeviceControl, which then
            // runs handlers directly.
            Invoker?.Invoke(() =>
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
            // Always notifies, even when the value is unchanged.
            backingStore = value;
            OnPropertyChanged(propertyName);
        }

        #endregion

    }
}
