// Stand-in for the Solana SDK's Account and PublicKey: an Ed25519 key pair (BouncyCastle) and base58 keys.
using System;
using System.Numerics;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Solana.Unity.Wallet
{
    public class PublicKey
    {
        const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

        public string Key { get; }
        public byte[] KeyBytes { get; }

        public PublicKey(string key)
        {
            Key = key;
            KeyBytes = Decode(key);
        }

        public PublicKey(byte[] key)
        {
            KeyBytes = key;
            Key = Encode(key);
        }

        public static implicit operator string(PublicKey key) => key?.Key;

        public override string ToString() => Key;

        static string Encode(byte[] data)
        {
            var n = new BigInteger(data, isUnsigned: true, isBigEndian: true);
            var s = "";
            while (n > 0)
            {
                s = Alphabet[(int)(n % 58)] + s;
                n /= 58;
            }
            foreach (var b in data)
            {
                if (b != 0) break;
                s = "1" + s;
            }
            return s;
        }

        static byte[] Decode(string s)
        {
            BigInteger n = 0;
            foreach (var c in s)
            {
                int digit = Alphabet.IndexOf(c);
                if (digit < 0) throw new FormatException("Not a base58 key: " + s);
                n = n * 58 + digit;
            }
            var bytes = n.IsZero ? Array.Empty<byte>() : n.ToByteArray(isUnsigned: true, isBigEndian: true);
            int zeros = 0;
            while (zeros < s.Length && s[zeros] == '1') zeros++;
            var result = new byte[zeros + bytes.Length];
            Array.Copy(bytes, 0, result, zeros, bytes.Length);
            return result;
        }
    }

    public class Account
    {
        readonly Ed25519PrivateKeyParameters privateKey;

        public PublicKey PublicKey { get; }

        /// <summary>
        /// Takes a 32-byte Ed25519 seed and derives the public key; the SDK's Account is built from
        /// private and public key bytes instead.
        /// </summary>
        public Account(byte[] seed)
        {
            privateKey = new Ed25519PrivateKeyParameters(seed, 0);
            PublicKey = new PublicKey(privateKey.GeneratePublicKey().GetEncoded());
        }

        public byte[] Sign(byte[] message)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }
}
