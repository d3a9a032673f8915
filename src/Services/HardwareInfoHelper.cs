using System;
using System.Security.Cryptography;
using System.Text;

namespace LorroFen.Services
{
    /// <summary>
    /// Отпечаток компьютера для привязки лицензии к устройству.
    /// </summary>
    public static class HardwareInfoHelper
    {
        /// <summary>
        /// SHA-256 of the machine name and processor count as lower-case hex: the same on every
        /// call and run on one machine, different on another.
        /// </summary>
        public static string GetMachineHash()
        {
            string identity = Environment.MachineName.ToUpperInvariant() + "|" + Environment.ProcessorCount;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
