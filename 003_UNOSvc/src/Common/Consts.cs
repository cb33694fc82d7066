using System;
using System.IO;

namespace UNOCommon
{
    public static class Consts
    {
        /// <summary>
        /// 製品のデータフォルダ。末尾に区切り文字が付くので、後ろにファイル名を続けられる。
        /// </summary>
        public static readonly string ProgramDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalnoRex", "UNO")
            + Path.DirectorySeparatorChar;
    }

    public enum BiosLockType
    {
        None,
        Fujitsu,
        Panasonic
    }
}
