/*
 * Builds a credential blob for a patient record. A TripleDES key is derived from the patient ID
 * with PBKDF2, salted with the current UTC year, and used to encrypt the account password. The
 * result is the patient ID, the ciphertext, the IV and the IV length, joined in that order.
 * forServer picks which of the two algorithm factories configures the cipher, and forChart changes
 * the mode within it.
 */
namespace loadpad.Helpers
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using CommonLib.Classes;

    class CryptClass
    {


        public static byte[] GetCrypt(bool forChart, bool forServer)
        {
            // The salt is the four-digit UTC year written twice, giving eight ASCII bytes. A
            // reader must derive the key in the same UTC year, or its key will not match.
            DateTime now = DateTime.UtcNow;
            byte[] salt = Encoding.ASCII.GetBytes(now.Date.Year.ToString() + now.Date.Year.ToString());
            string pass = LibGlobalSettings.Settings.AccountPassword;
            int iterations = 1000;
            Rfc2898DeriveBytes k2 = new Rfc2898DeriveBytes(LibGlobalSettings.Settings.PatientID, salt, iterations);
            //TripleDES
            TripleDES tdesAlg = forServer ? CreateAlgorithm(forChart) : CreateAlgorithm2(forChart);
            // Sixteen derived bytes give a two-key TripleDES key.
            tdesAlg.Key = k2.GetBytes(16);
            MemoryStream msEncrypt = new MemoryStream();
            CryptoStream csEncrypt = new CryptoStream(msEncrypt, tdesAlg.CreateEncryptor(), CryptoStreamMode.Write);

            byte[] clearText = Encoding.ASCII.GetBytes(pass);
            csEncrypt.Write(clearText, 0, clearText.Length);
            // FlushFinalBlock must run before ToArray so the padded last block reaches the memory
            // stream.
            csEncrypt.FlushFinalBlock();
            csEncrypt.Close();
            byte[] encrep = msEncrypt.ToArray();
            // Layout: UTF-16 patient ID bytes, ciphertext, IV, then the IV length as a two-byte
            // integer in machine byte order. Because the length sits last, a reader can take the
            // IV from the tail. An 8-byte IV adds 8 + 2 bytes.
            byte[] p = Encoding.Unicode.GetBytes(LibGlobalSettings.Settings.PatientID).Concat(encrep).Concat(tdesAlg.IV).Concat(BitConverter.GetBytes(Convert.ToInt16(tdesAlg.IV.Length))).ToArray();
            k2.Reset();
            return p;
        }

        /// <summary>
        /// создаёт алгоритм шифрования
        /// </summary>
        /// <param name="forChart">для диаграмм (complex)</param>
        /// <returns></returns>
        private static TripleDES CreateAlgorithm(bool forChart)
        {
            TripleDES tdesAlg = TripleDES.Create();
            if (forChart)
            {
                tdesAlg.Mode = CipherMode.ECB;
                tdesAlg.BlockSize = 64;//8 * 8
                tdesAlg.Padding = PaddingMode.None;
            }
            tdesAlg.Padding = PaddingMode.PKCS7;
            return tdesAlg;
        }

        

        /// <summary>
        /// Leaves the defaults from TripleDES.Create, apart from explicitly setting CBC when
        /// forChart is true.
        /// </summary>
        private static TripleDES CreateAlgorithm2(bool forChart)
        {
            TripleDES tdesAlg = TripleDES.Create();
            if (forChart)
            {
                tdesAlg.Mode = CipherMode.CBC;
            }
            return tdesAlg;
        }

    }
}
