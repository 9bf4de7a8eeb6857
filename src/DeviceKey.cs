using System;
using System.Security.Cryptography;
using System.Text;

namespace QuavotraDevice
{
    /// <summary>
    /// Ключ устройства: ECDSA P-256 в хранилище ключей Windows (CNG), под именем из
    /// QUAVOTRA_DEVICE_KEY_NAME. Закрытая часть не покидает хранилище; сервер видит открытую часть
    /// и подписи.
    /// </summary>
    internal sealed class DeviceKey : IDisposable
    {
        public const string DefaultName = "quavotra-device";

        private readonly CngKey key;

        /// <summary>Идентификатор ключа: первые 16 байт SHA-256 открытой части, hex.</summary>
        public string Kid { get; }

        /// <summary>Открытая часть (ECCPUBLICBLOB) в base64.</summary>
        public string PublicBase64 { get; }

        private DeviceKey(CngKey key)
        {
            this.key = key;
            byte[] pub = key.Export(CngKeyBlobFormat.EccPublicBlob);
            PublicBase64 = Convert.ToBase64String(pub);
            using (var sha = SHA256.Create())
                Kid = BitConverter.ToString(sha.ComputeHash(pub), 0, 16).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Открывает ключ, при отсутствии создаёт; null — с причиной в why.</summary>
        public static DeviceKey OpenOrCreate(out string why)
        {
            why = null;
            string name = Environment.GetEnvironmentVariable("QUAVOTRA_DEVICE_KEY_NAME");
            if (string.IsNullOrWhiteSpace(name)) name = DefaultName;
            var prov = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            try
            {
                CngKey k = CngKey.Exists(name, prov)
                    ? CngKey.Open(name, prov)
                    : CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
                    {
                        Provider = prov,
                        KeyUsage = CngKeyUsages.Signing,
                        ExportPolicy = CngExportPolicies.None,
                    });
                return new DeviceKey(k);
            }
            catch (Exception e)
            {
                why = e.Message;
                return null;
            }
        }

        /// <summary>Подпись ECDSA (SHA-256, r||s) в base64.</summary>
        public string Sign(byte[] message)
        {
            using (var ecdsa = new ECDsaCng(key))
                return Convert.ToBase64String(ecdsa.SignData(message, HashAlgorithmName.SHA256));
        }

        /// <summary>Что подписывается в ответ на вызов ключа при входе.</summary>
        public static byte[] LinkMessage(string nonce, string account, string hwid, string host, string kid)
        {
            return Lines("quavotra-link/1", nonce, account, hwid, host, kid);
        }

        /// <summary>Что подписывается для удалённого запроса: метод, путь и хэш тела.</summary>
        public static byte[] RemoteMessage(string nonce, string account, string hwid, string method, string path, byte[] body)
        {
            string bodySha;
            using (var sha = SHA256.Create())
                bodySha = BitConverter.ToString(sha.ComputeHash(body ?? new byte[0])).Replace("-", "").ToLowerInvariant();
            return Lines("quavotra-remote/1", nonce, account, hwid, method, path, bodySha);
        }

        /// <summary>Хост адреса сервера в нижнем регистре; сам текст, если это не адрес.</summary>
        public static string HostOf(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) ? u.Host.ToLowerInvariant() : (url ?? "");
        }

        private static byte[] Lines(params string[] parts)
        {
            var sb = new StringBuilder();
            foreach (var p in parts) sb.Append(p ?? "").Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}
