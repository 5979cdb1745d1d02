using System;

namespace ALBETO.MK.Device
{
    /// <summary>
    /// 接続、切断屋本体のインターフェース
    /// </summary>
    public interface IDeviceControl
    {
        /// <summary>
        /// デバイスの接続状態
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// 接続処理中か
        /// </summary>
        bool IsConnecting { get; }               // connecting in progress
        /// <summary>
        /// 切断処理中か
        /// </summary>
        bool IsDisConnecting { get; }       // DisConnecting in progress

        /// <summary>
        /// データを送信する
        /// </summary>
        /// <param name="value">送信するデータ</param>
        bool Write(string value);

        /// <summary>
        /// デバイスへ送信成功時の通知のイベント
        /// </summary>
        event Action<string> WriteCallback;
        /// <summary>
        /// デバイスから受信成功時の通知のイベント
        /// </summary>
        event Action<string> ReadCallback;
        /// <summary>
        /// デバイス接続成功時の通知のイベント
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceConnected;
        /// <summary>
        /// デバイス接続中の通知のイベント
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceConnecting;
        /// <summary>
        /// デバイス切断成功時の通知のイベント
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceDisConnected;
        /// <summary>
        /// デバイス切断中の通知のイベント
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceDisConnecting;
        /// <summary>
        /// デバイスとの通信エラー発生の通知のイベント
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceConnectionError;
    }
}
