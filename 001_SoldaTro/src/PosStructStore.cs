/*
 * Declares a contract exposing an untyped parameter list, and a sequentially laid out struct of
 * twelve int fields, each marshalled as a 4-byte I4. Their native form is therefore 48 bytes in
 * declaration order. That order must match whatever side reads the block, so adding, removing or
 * reordering fields shifts every later offset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Sockets;
namespace SoldaTro
{
    /// <summary>
    /// Implementers only expose a settable list of objects; nothing here constrains its length or
    /// element types.
    /// </summary>
    public interface ITimeOutPara
    {
        List<object> Parameters { get; set; }
    }
    /// <summary>
    /// EDVR 數據源結構
    /// </summary>
    [Serializable,StructLayout(LayoutKind.Sequential)]
    public struct TimeVerPollData
    {
        //設備號
        [ MarshalAs(UnmanagedType.I4)]
        public int DevID;
        //操作編號
        [MarshalAs(UnmanagedType.I4)]
        public int OperID;
        //設備當前時間
        [MarshalAs(UnmanagedType.I4)]
        public int DevTime;
        //主機唯一ID
        [MarshalAs(UnmanagedType.I4)]
        public int CompID;
        //key version
        [MarshalAs(UnmanagedType.I4)]
        public int KeyVer;
        //EOD version
        [MarshalAs(UnmanagedType.I4)]
        public int EODVer;
        //bootload版本號
        [MarshalAs(UnmanagedType.I4)]
        public int BLVer;
        //固件號
        [MarshalAs(UnmanagedType.I4)]
        public int FIRMVer;
        /// <summary>
        /// Ninth field, so its native offset is 32 (8 fields × 4 bytes before it).
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int CCHSVer;
        //位置
        [MarshalAs(UnmanagedType.I4)]
        public int LocID;
        //內卡Bootload版本
        [MarshalAs(UnmanagedType.I4)]
        public int IntBLVer;
        //功能Bootload版本號
        [MarshalAs(UnmanagedType.I4)]
        public int FuncBLVer;
    }
}
