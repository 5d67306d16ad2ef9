/*
 * Event data that holds one byte buffer, set only by the constructor.
 */
using System;

namespace HID_COM
{
    //パケットを受信した時のイベントに付加する情報
    public class HidComPack : EventArgs
    {
        public readonly byte[] buf;
        public HidComPack( byte[] packBuf )
        {
            // Stores the caller's array reference, so later changes to it show here.
            this.buf = packBuf;
        }
    }
} // end namespace HID_COM
