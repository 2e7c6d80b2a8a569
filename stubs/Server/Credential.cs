// Stand-in for the app's own server: checks the credential blob that the app's CryptClass.GetCrypt builds.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace loadpad.Server
{
    public static class Credential
    {
        // Bytes after the patient ID in a blob made with the accepted password: 3DES ciphertext, IV (8), IV length (2).
        public static int TailLength(ServerOptions o) => (Encoding.ASCII.GetByteCount(o.Password) / 8 + 1) * 8 + 10;

        // id: the patient ID in UTF-16; tail: the ciphertext of the password, the IV and its 2-byte length.
        // The key comes from the patient ID salted with the UTC year twice; a year either side is accepted too.
        public static bool Check(byte[] id, byte[] tail, ServerOptions o, bool ecb)
        {
            if (Encoding.Unicode.GetString(id) != o.PatientId || tail.Length < 10)
            {
                return false;
            }
            int ivLength = BitConverter.ToInt16(tail, tail.Length - 2);
            if (ivLength != 8 || (tail.Length - 10) % 8 != 0)
            {
                return false;
            }
            byte[] iv = tail[^10..^2];
            byte[] cipher = tail[..^10];
            byte[] password = Encoding.ASCII.GetBytes(o.Password);
            int year = DateTime.UtcNow.Year;
            for (int y = year - 1; y <= year + 1; y++)
            {
                byte[] salt = Encoding.ASCII.GetBytes($"{y}{y}");
                using (TripleDES des = TripleDES.Create())
                {
                    byte[] key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(o.PatientId), salt, 1000, HashAlgorithmName.SHA1, 16);
                    // A 16-byte key is two-key 3DES: K1 K2 K1.
                    des.Key = key.Concat(key[..8]).ToArray();
                    try
                    {
                        byte[] plain = ecb ? des.DecryptEcb(cipher, PaddingMode.PKCS7) : des.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
                        if (plain.SequenceEqual(password))
                        {
                            return true;
                        }
                    }
                    catch (CryptographicException)
                    {
                    }
                }
            }
            return false;
        }
    }
}
