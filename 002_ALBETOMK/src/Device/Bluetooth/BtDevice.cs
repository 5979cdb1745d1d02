using System;

namespace ALBETO.MK.Device.Bluetooth
{
    /// <summary>
    /// BTデバイスのサブクラス
    /// ※Xamariaプロジェクトから参照できるように、publicとしてしています
    /// </summary>
    [Serializable]
    public class BtDevice : IDevice
    {
        /// <summary>
        /// デバイス名
        /// </summary>
        protected string name;
        /// <summary>
        /// デバイスアドレス
        /// </summary>
        protected string address;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">デバイス名</param>
        /// <param name="address">デバイスアドレス</param>
        public BtDevice(string name, string address)
        {
            // Either value may be null. DeviceControl matches devices by Address, so it serves as
            // the identity.
            Name = name;
            Address = address;
        }

        /// <summary>
        /// デバイス名
        /// </summary>
        public string Name
        {
            get => name;
            set => name = value;
        }

        /// <summary>
        /// デバイスアドレス
        /// </summary>
        public string Address
        {
            get => address;
            set => address = value;
        }
    }
}
