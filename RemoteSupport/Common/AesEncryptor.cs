/*
 * AES-256 (CBC, PKCS7) with one key and IV: a new random pair, or a given one. Objects are
 * serialized as XML before encryption, so both ends of the proxy share one message format.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace RemoteSupport.Common
{
    public class AesEncryptor : IDisposable
    {
        private readonly Aes _aes = Aes.Create();

        public AesEncryptor()
        {
            _aes.KeySize = 256;
            _aes.GenerateKey();
            _aes.GenerateIV();
        }

        public AesEncryptor(byte[] key, byte[] iv)
        {
            _aes.Key = key;
            _aes.IV = iv;
        }

        public byte[] Key
        {
            get { return _aes.Key; }
        }

        public byte[] IV
        {
            get { return _aes.IV; }
        }

        public byte[] Encrypt(string text)
        {
            using (ICryptoTransform encryptor = _aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        public byte[] Encrypt<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return Encrypt(writer.ToString());
            }
        }

        public string Decrypt(byte[] data)
        {
            using (ICryptoTransform decryptor = _aes.CreateDecryptor())
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
        }

        public T Decrypt<T>(byte[] data)
        {
            using (var reader = new StringReader(Decrypt(data)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public void Dispose()
        {
            _aes.Clear();
        }
    }
}
