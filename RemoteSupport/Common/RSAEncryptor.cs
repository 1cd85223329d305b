/*
 * Wraps the viewer's AES key and IV for the proxy with the proxy's public RSA key (OAEP), which
 * Configure took from the proxy's certificate. The proxy unwraps them with the certificate's
 * private key: the key is every byte but the last 16, the IV the last 16.
 */
using System;
using System.Security.Cryptography;

namespace RemoteSupport.Common
{
    public static class RSAEncryptor
    {
        private static RSACryptoServiceProvider _rsa;

        public static void InitializeFromXmlString(string publicKeyXml)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKeyXml);
            _rsa = rsa;
        }

        public static byte[] Encrypt(byte[] key, byte[] iv)
        {
            var data = new byte[key.Length + iv.Length];
            Buffer.BlockCopy(key, 0, data, 0, key.Length);
            Buffer.BlockCopy(iv, 0, data, key.Length, iv.Length);
            return _rsa.Encrypt(data, true);
        }
    }
}
