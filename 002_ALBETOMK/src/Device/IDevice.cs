namespace ALBETO.MK.Device
{
    /// <summary>
    /// デバイスのInterface定義
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// デバイスの名前
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// デバイスのアドレス
        /// </summary>
        string Address { get; set; }
    }
}
