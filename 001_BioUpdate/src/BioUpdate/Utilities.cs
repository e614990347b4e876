/*
 * Computes Base64 SHA-256 digests of fixed byte strings, optionally mixed with a caller's text,
 * and checks network reachability with a single ping.
 */
using Ionic.Zip;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BioUpdate
{
    public class Utilities
    {
        public static string HashPascal(string toHash)
        {
            var x = SHA256.Create();
            x.Initialize();
            var toHashBytes = Encoding.UTF8.GetBytes("iwaeK6tuiw7u");
            // The digest covers only the fixed string's UTF-8 bytes; a 32-byte SHA-256 digest
            // encodes as 44 Base64 characters.
            x.TransformFinalBlock(toHashBytes, 0, toHashBytes.Length);
            return Convert.ToBase64String(x.Hash);
        }

        public static string HashPascalAlternative(string toHash)
        {
            var x = SHA256.Create();
            x.Initialize();
            var toHashBytes = Encoding.UTF8.GetBytes("QfnagsiwwkJ4");
            var finalByteArray = new byte[256];
            // TransformBlock hashes the text and also copies it into finalByteArray, so text over
            // 256 UTF-8 bytes does not fit; the next call overwrites the buffer's start with the
            // constant.
            x.TransformBlock(Encoding.UTF8.GetBytes(toHash), 0, Encoding.UTF8.GetBytes(toHash).Length, finalByteArray, 0);
            x.TransformBlock(toHashBytes, 0, toHashBytes.Length, finalByteArray, 0);
            // All 256 buffer bytes, including leftover copied text and trailing zeros, are hashed
            // last.
            x.TransformFinalBlock(finalByteArray, 0, finalByteArray.Length);
            return Convert.ToBase64String(x.Hash);
        }

        // Ping any website (Returns True if network is available)
        public bool IsConnectedToInternet(string hostAddress = "www.google.com")
        {
            bool returnValue = false;
            using var ping = new System.Net.NetworkInformation.Ping();
            try
            {
                // Waits up to 3000 ms; any exception from the ping is swallowed and yields false.
                if (ping.Send(hostAddress, 3000).Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
            }
            catch
            { }

            return returnValue;
        }
    }
}
