// STAND-IN, not the real thing: Windows' CNG key storage does not exist under Mono (CngKey throws
// NotImplementedException there). This file replaces only the CngKey members that DeviceKey and
// Program call. Each named key is a file under the user's local application data folder
// (quavotra-cng-stub/), holding the private scalar of an ECDSA P-256 key; the curve arithmetic is
// BouncyCastle's. Compiled into the exe only when not building on Windows (see TorvaVex.csproj).
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        internal static readonly ECDomainParameters P256 = Domain();

        private readonly string path;
        internal BigInteger D { get; }

        private CngKey(string path, BigInteger d) { this.path = path; D = d; }

        private static ECDomainParameters Domain()
        {
            X9ECParameters x9 = ECNamedCurveTable.GetByName("P-256");
            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
        }

        private static string PathOf(string name, CngProvider provider)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "quavotra-cng-stub", Uri.EscapeDataString(provider.Provider));
            return Path.Combine(root, Uri.EscapeDataString(name) + ".key");
        }

        public static bool Exists(string keyName, CngProvider provider)
        {
            return File.Exists(PathOf(keyName, provider));
        }

        public static CngKey Open(string keyName, CngProvider provider)
        {
            string p = PathOf(keyName, provider);
            if (!File.Exists(p)) throw new CryptographicException("ключ не найден: " + keyName);
            return new CngKey(p, new BigInteger(File.ReadAllText(p).Trim(), 16));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256) throw new CryptographicException("поддерживается только ECDSA P-256");
            string p = PathOf(keyName, creationParameters?.Provider ?? CngProvider.MicrosoftSoftwareKeyStorageProvider);
            if (File.Exists(p)) throw new CryptographicException("ключ уже есть: " + keyName);
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var d = ((ECPrivateKeyParameters)gen.GenerateKeyPair().Private).D;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, d.ToString(16));
            return new CngKey(p, d);
        }

        /// <summary>Only the public blob: "ECS1", the key length 32, then X and Y (little-endian header).</summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob) throw new CryptographicException("ключ не экспортируется в " + format.Format);
            var q = P256.G.Multiply(D).Normalize();
            var blob = new byte[8 + 64];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            q.AffineXCoord.GetEncoded().CopyTo(blob, 8);
            q.AffineYCoord.GetEncoded().CopyTo(blob, 40);
            return blob;
        }

        public void Delete()
        {
            File.Delete(path);
        }

        public void Dispose() { }
    }
}
