/*
 * Holds the three identity strings a device returns for the info request and fills them from reply
 * frames, one frame at a time. DeviceControl.ReadDeviceInfo keeps passing frames in until
 * HasCompleteData is true, which tests only for null, so an empty value counts as received.
 */
using System;

namespace ALBETO.MK.Device
{
    /// <summary>
    /// デバイス情報（MachineIDなど）
    /// </summary>
    [Serializable]
    public class DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DeviceInfo()
        {
        }

        /// <summary>
        /// コンストラクタ（値をコピー）
        /// </summary>
        /// <param name="deviceInfo">値をコピー元となるデバイス情報</param>
        public DeviceInfo(IDeviceInfo deviceInfo)
        {
            // A null argument throws NullReferenceException.
            this.MachineID = deviceInfo.MachineID;
            this.SerialNumber = deviceInfo.SerialNumber;
            this.FirmWareVersion = deviceInfo.FirmWareVersion;
        }

        /// <summary>
        /// デバイスタイプ
        /// </summary>
        public string MachineID { get; set; }
        /// <summary>
        /// Serial番号
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// FirmWareバージョン
        /// </summary>
        public string FirmWareVersion { get; set; }

        /// <summary>
        /// 各プロパティにデータがすべて設定されているかどうか
        /// </summary>
        public bool HasCompleteData => MachineID != null && SerialNumber != null && FirmWareVersion != null;

        /// <summary>
        /// 読込んだメッセージを解析し、対応するプロパティに格納する
        /// </summary>
        /// <param name="data">読込んだメッセージ</param>
        /// <returns>格納に成功したかどうか</returns>
        public bool TryParse(string data)
        {
            // デバイスタイプを格納
            if (data.Contains("RY"))
            {
                // The checks run in this order, so a frame containing both RY and RN is read as
                // RY. The text from index 3 up to the first comma is kept: "!RYAB,0;" gives "AB".
                // Without a comma the length is negative and Substring throws.
                this.MachineID = data.Substring(3, data.IndexOf(",") - 3).Replace("\n", string.Empty);
                return true;
            }
            // ファームウェアバージョンを格納
            if (data.Contains("RN"))
            {
                // Drops the first 3 characters and the last one, then turns commas into dots:
                // "!RN1,2;" gives "1.2".
                this.FirmWareVersion = data.Substring(3, data.Length - 4).Replace(",", ".").Replace("\n", string.Empty);
                return true;
            }
            // シリアル番号を格納
            if (data.Contains("RK"))
            {
                // Drops 4 leading and 2 trailing characters: "!RKx123y;" gives "123".
                this.SerialNumber = data.Substring(4, data.Length - 6).Replace("\n", string.Empty);
                return true;
            }
            return false;
        }
    }
}
