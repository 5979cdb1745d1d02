namespace ALBETO.MK.Device
{
    /// <summary>
    /// 本体ID別のコマンドのクラス
    /// </summary>
    public static class MachineCommand
    {
        /// <summary>
        /// ブザー（短）
        /// </summary>
        public static string Beep1 { get; private set; } = "!BP1;";
        /// <summary>
        /// ブザー（長）
        /// </summary>
        public static string Beep11 { get; private set; } = "!BP11;";
        /// <summary>
        /// エコー
        /// </summary>
        public static string Echo { get; private set; } = "!LB1;";
        /// <summary>
        /// デバイスの種類を取得
        /// </summary>
        public static string RequestMachineID { get; private set; } = "!QY;";
        /// <summary>
        /// ファームウェアのバージョンを取得
        /// </summary>
        public static string RequestFirmWareVersion { get; private set; } = "!QN;";
        /// <summary>
        /// シリアルを取得
        /// </summary>
        public static string RequestSerialNumber { get; private set; } = "!QK;";
        /// <summary>
        /// デバイス情報（MachineIDなど）を要求
        /// </summary>
        public static string RequestDeviceInfomation { get; private set; } = "!QY;" + "!QN;" + "!QK;";
    }
}
