/*
 * Computes the MD5 digest of the running executable as an uppercase hex string, and converts a
 * fixed 32-character hex constant into its 16 raw bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace PC_ALTADOR
{
    static class ExecutingHash
    {
        public static string GetFileHash()
        {
            // MainModule.FileName is the path of the process's executable, so the digest covers
            // the file on disk.
            string ExecuteFile = Process.GetCurrentProcess().MainModule.FileName;
            FileStream fs = System.IO.File.OpenRead(ExecuteFile);
            MD5 md5 = new MD5CryptoServiceProvider();
            // BitConverter gives uppercase pairs joined by dashes, and removing them leaves 32 hex
            // characters.
            string fileMd5 = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
            fs.Close();
            return fileMd5;
        }

        //MD5是128位 16字节 
        public static byte[] MD5byte(byte[] result)
        {
            string md5str = "14630174DB6BAF9BE41069C2B0683C17";
            byte[] MD5byte = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                // Characters at or above 'A' count as letters worth 10 and up, and the rest as
                // digits; the high nibble is shifted four bits and added to the low one, so "A5"
                // becomes 10*16+5=165.
                uint Temp0 = md5str[i * 2];
                if (Temp0 >= (byte)'A')
                    Temp0 = Temp0 - (byte)'A' + 10;
                else
                    Temp0 -= (byte)'0';
                uint Temp1 = md5str[i * 2 + 1];
                if (Temp1 >= (byte)'A')
                    Temp1 = Temp1 - (byte)'A' + 10;
                else
                    Temp1 -= (byte)'0';
                uint Temp2 = (Temp0 << 4) + Temp1;
                MD5byte[i] = Convert.ToByte(Temp2);
            }
            return MD5byte;
        }
    }
}
