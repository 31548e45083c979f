/*
 * Carries the raw bytes exchanged over a link, with an optional encoding of a string list. Each
 * entry is a two-byte length from BitConverter followed by its UTF-8 bytes; for example, the list
 * ["ab"] becomes 02 00 61 62 on a little-endian machine. IsSuccess means only that the byte array
 * is non-null, so the parameterless constructor and a null array give invalid instances. The +
 * operator concatenates two instances into a new one.
 */
using ScadaBase.Tools.Code;
using System;
using System.Collections.Generic;
using System.Text;

namespace ScadaBase.Link
{
    /// <summary>
    /// 链路数据
    /// </summary>
    public class LinkData
    {
        /// <summary>
        /// 字节数据
        /// </summary>
        public byte[]? BytesData { get; private set; }

        /// <summary>
        /// 实例化一个无效的交互数据
        /// </summary>
        public LinkData()
        {
            BytesData = null;
        }

        /// <summary>
        /// 实例化一个交互数据
        /// </summary>
        /// <param name="data">字节数据</param>
        public LinkData(byte[]? data)
        {
            BytesData = data;
        }

        /// <summary>
        /// 实例化一个交互数据
        /// </summary>
        /// <param name="data">字符串数据</param>
        public LinkData(string? data)
        {
            // A null string yields an empty list, which still produces an empty, non-null array,
            // so IsSuccess is true.
            List<string> list = new List<string>();
            if (data != null)
                list.Add(data);
            FromStringList(list);
        }

        /// <summary>
        /// 实例化一个交互数据
        /// </summary>
        /// <param name="list">列表数据</param>
        public LinkData(List<string> list)
        {
            FromStringList(list);
        }

        /// <summary>
        /// 字符串数据
        /// </summary>
        public string? StringData
        {
            get
            {
                // Decodes the whole array on each read and returns the first entry, or an empty
                // string when none decodes.
                var list = ToStringList();
                if (list.Count > 0)
                    return list[0];
                else
                    return "";
            }
        }

        /// <summary>
        /// 是否存在有效的数据
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                return BytesData != null;
            }
        }

        /// <summary>
        /// 转换成字符串
        /// </summary>
        public override string ToString()
        {
            if (!IsSuccess)
                return "null";

            return ConvertCode.ByteArrayToString(BytesData, -1, " ");
        }

        /// <summary>
        /// 加法操作符
        /// </summary>
        public static LinkData operator +(LinkData data1, LinkData data2)
        {
            // MergeData treats a null side as empty and never returns null, so adding two invalid
            // instances gives a valid, empty one.
            return new LinkData(MergeData(data1.BytesData, data2.BytesData));
        }

        /// <summary>
        /// 两个数据的合并
        /// </summary>
        /// <param name="data1">数据1</param>
        /// <param name="data2">数据2</param>
        /// <returns>合并后的数据</returns>
        private static byte[]? MergeData(byte[]? data1, byte[]? data2)
        {
            int length1 = data1 == null ? 0 : data1.Length;
            int length2 = data2 == null ? 0 : data2.Length;

            byte[] buffer = new byte[length1 + length2];
            if (length1 != 0 && data1 != null)
                Array.Copy(data1, buffer, length1);
            if (length2 != 0 && data2 != null)
                Array.Copy(data2, 0, buffer, length1, length2);
            return buffer;
        }

        /// <summary>
        /// 获取字符串列表
        /// </summary>
        public List<string> ToStringList()
        {
            List<string> list = new List<string>();

            // An array of two bytes or fewer yields an empty list, including one that holds a
            // single empty string.
            if (BytesData != null && BytesData.Length > 2)
            {
                // A truncated or malformed entry throws inside the loop, and the catch keeps the
                // strings decoded before it.
                try
                {
                    int i = 0;
                    while (i < BytesData.Length)
                    {
                        // The prefix is read as a signed 16-bit value, so entries over 32767 UTF-8
                        // bytes do not round-trip.
                        int len = BitConverter.ToInt16(BytesData, i);
                        i += 2;
                        string str = Encoding.UTF8.GetString(BytesData, i, len);
                        i += len;
                        list.Add(str);
                    }
                }
                catch
                {
                }
            }

            return list;
        }

        /// <summary>
        /// 从字符串列表设置字符串
        /// </summary>
        /// <param name="list">字符串列表</param>
        public void FromStringList(List<string> list)
        {
            List<byte[]> strBytes = new List<byte[]>();
            int len = 0;
            foreach (var str in list)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(str);
                len += 2 + buffer.Length;
                strBytes.Add(buffer);
            }

            int pos = 0;
            byte[] bs = new byte[len];
            foreach (var buffer in strBytes)
            {
                // The length is written first, in the same two-byte layout that ToStringList reads
                // back.
                Array.Copy(BitConverter.GetBytes((short)buffer.Length), 0, bs, pos, 2);
                pos += 2;
                Array.Copy(buffer, 0, bs, pos, buffer.Length);
                pos += buffer.Length;
            }

            // Replaces any previous bytes.
            BytesData = bs;
        }
    }
}
