using System;
using System.Text;

namespace ALBETO.MK.Device
{
    /// <summary>
    /// 読込みデータのバッファ
    /// </summary>
    public sealed class DeviceReadBuffer
    {
        /// <summary>
        /// 依頼コマンド開始文字列
        /// </summary>
        private static readonly string StartToken = "!";
        /// <summary>
        /// 依頼コマンド終了文字列
        /// </summary>
        private static readonly string EndToken = ";";

        /// <summary>
        /// バッファ
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder();

        /// <summary>
        /// バッファの先頭に1件分の依頼コマンド（"!（命令名）;"）が揃っているかどうか
        /// </summary>
        public bool IsCompleted => builder.ToString().Contains(StartToken) && builder.ToString().IndexOf(EndToken, builder.ToString().IndexOf(StartToken)) >= 0;

        /// <summary>
        /// バッファの末尾にデータを追加する
        /// </summary>
        /// <param name="value">追加するデータ</param>
        public void PushBack(string value)
        {
            // Appended as-is. Reads may split or join frames, and the buffer reassembles them.
            builder.Append(value);
        }

        /// <summary>
        /// バッファの先頭からデータを取出し、バッファから削除する
        /// </summary>
        /// <returns>取り出したデータ</returns>
        public string PopFront()
        {
            var message = builder.ToString();
            var startIndex = message.IndexOf(StartToken);
            // The end is searched from the start, so a leftover ";" before "!" (e.g. "x;!QY;") is
            // left in front and not taken as the frame's end.
            var length = message.IndexOf(EndToken, startIndex) - startIndex + 1;
            var value = message.Substring(startIndex, length);

            builder.Remove(startIndex, length);

            // A frame always holds both tokens, so this wipe is not reached from IsCompleted.
            if (value == string.Empty)
            {
                Clear();
            }

            return value;
        }

        /// <summary>
        /// バッファをクリアする
        /// </summary>
        public void Clear()
        {
            builder.Clear();
        }
    }
}
