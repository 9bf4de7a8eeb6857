// STAND-IN, not the real thing: ECDsaCng throws NotImplementedException under Mono. This file
// replaces only the members DeviceKey calls, signing with the stand-in CngKey's private scalar
// through BouncyCastle (deterministic k, RFC 6979). The signature is r||s, 32 bytes each, as
// ECDsaCng gives it. Compiled into the exe only when not building on Windows.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("поддерживается только SHA-256");
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, new ECPrivateKeyParameters(key.D, CngKey.P256));
            var rs = signer.GenerateSignature(hash);
            var sig = new byte[64];
            BigIntegers.AsUnsignedByteArray(rs[0]).CopyTo(sig, 32 - BigIntegers.GetUnsignedByteLength(rs[0]));
            BigIntegers.AsUnsignedByteArray(rs[1]).CopyTo(sig, 64 - BigIntegers.GetUnsignedByteLength(rs[1]));
            return sig;
        }

        public void Dispose() { }
    }
}
