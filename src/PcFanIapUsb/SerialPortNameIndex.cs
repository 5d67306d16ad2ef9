using System.Windows.Forms;

using HID_COM;

namespace PcFanIapUsb
{
    /// <summary>
    /// Index constants; com1 and com2 select the first and second entries, zero-based.
    /// </summary>
    public class SerialPortNameIndex
    {
        //マジックナンバーの排除
        //＜警告！＞マジックナンバーではないが定数文字列をクラス内で何度も使用することも基本的に禁止（定数文字列は一ヶ所でのみ定数定義）
        public const int num = 99;
        public const int com1 = 0;
        public const int com2 = 1;

    } // end class SerialPortNameIndex
} // end namespace PcFanIapUsb
