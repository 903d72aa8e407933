/*
 * Turns a command and its data into a ValueSet of two base64 ciphertexts and back for both sides,
 * and appends background log lines to a file; each call loads the key string into a fresh RSA
 * object.
 */
using MIRIVO.Cross.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel
    {
        Information,
        Error
    }
}

namespace MIRIVO.Bg.CommonLib
{
    // RSA with OAEP-SHA256; keys in RSA's XML form.
    public static class CryptographyHelper
    {
        public static ValueSet EncryptCommand(string command, string data, string publicKey)
        {
            using RSA rsa = RSA.Create();
            rsa.FromXmlString(publicKey);
            // Each string must fit one RSA block: for a 2048-bit key, OAEP-SHA256 allows 256 - 64
            // - 2 = 190 UTF-8 bytes, and more throws.
            Func<string, string> encrypt = text => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA256));
            return new ValueSet { ["Command"] = encrypt(command), ["Data"] = encrypt(data) };
        }

        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
        {
            using RSA rsa = RSA.Create();
            rsa.FromXmlString(privateKey);
            // A missing key, a non-string value or a ciphertext made for another key throws rather
            // than returning.
            Func<string, string> decrypt = key => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)message[key]), RSAEncryptionPadding.OaepSHA256));
            return new KeyValuePair<string, string>(decrypt("Command"), decrypt("Data"));
        }
    }

    public static class BgLoggingHelper
    {
        // The background has no console.
        public static void Log(string message, LoggingLevel level = LoggingLevel.Information)
        {
            // The file is created if absent, but its folder must already exist.
            File.AppendAllText(Path.Combine(ApplicationData.Current.LocalFolder.Path, "Background.log"), $"{DateTime.Now:O} {level} {message}{Environment.NewLine}");
        }
    }
}
