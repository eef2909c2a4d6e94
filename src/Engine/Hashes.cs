using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DigitalCertificateTester.Engine
{
    /// <summary>A hash algorithm the tester signs with: its display name, OID and .NET name.</summary>
    internal sealed class HashInfo
    {
        public string Name;
        public string Oid;
        public HashAlgorithmName Algorithm;
    }

    /// <summary>
    /// The hash algorithms of the signing tests, looked up by OID, and the byte helpers around
    /// them.
    /// </summary>
    internal static class Hashes
    {
        /// <summary>Every hash the tester signs with.</summary>
        public static readonly HashInfo[] Known =
        {
            new HashInfo { Name = "SHA-1", Oid = "1.3.14.3.2.26", Algorithm = HashAlgorithmName.SHA1 },
            new HashInfo { Name = "SHA-256", Oid = "2.16.840.1.101.3.4.2.1", Algorithm = HashAlgorithmName.SHA256 },
            new HashInfo { Name = "SHA-384", Oid = "2.16.840.1.101.3.4.2.2", Algorithm = HashAlgorithmName.SHA384 },
            new HashInfo { Name = "SHA-512", Oid = "2.16.840.1.101.3.4.2.3", Algorithm = HashAlgorithmName.SHA512 },
        };

        /// <summary>The hash with this OID; any other OID is refused.</summary>
        public static HashInfo Get(string oid)
        {
            HashInfo h = Known.FirstOrDefault(k => k.Oid == oid);
            if (h == null)
                throw new NotSupportedException("The hash algorithm " + oid + " is not supported by the tester (SHA-1, SHA-256, SHA-384 and SHA-512 are).");
            return h;
        }

        public static byte[] Compute(byte[] data, string oid)
        {
            using (HashAlgorithm algorithm = HashAlgorithm.Create(Get(oid).Algorithm.Name))
                return algorithm.ComputeHash(data);
        }

        /// <summary>
        /// The DER DigestInfo of a digest, SEQUENCE { SEQUENCE { OID, NULL }, OCTET STRING }:
        /// what CKM_RSA_PKCS pads and signs for a PKCS#1 v1.5 signature.
        /// </summary>
        public static byte[] DigestInfo(byte[] digest, string oid)
        {
            byte[] algorithm = Der.Encode(0x30, CryptoConfig.EncodeOID(Get(oid).Oid).Concat(new byte[] { 0x05, 0x00 }).ToArray());
            return Der.Encode(0x30, algorithm.Concat(Der.OctetString(digest)).ToArray());
        }

        /// <summary>
        /// Upper-case hex of the first max bytes (all of them when max is 0), with "..." when
        /// cut; "(none)" for null or empty data.
        /// </summary>
        public static string ToHex(byte[] data, int max)
        {
            if (data == null || data.Length == 0)
                return "(none)";
            int count = max > 0 ? Math.Min(max, data.Length) : data.Length;
            StringBuilder sb = new StringBuilder(count * 2 + 3);
            for (int i = 0; i < count; i++)
                sb.Append(data[i].ToString("X2"));
            return count < data.Length ? sb.Append("...").ToString() : sb.ToString();
        }

        /// <summary>Random bytes to sign, so no two runs sign the same data.</summary>
        public static byte[] RandomData(int size)
        {
            byte[] data = new byte[Math.Max(1, size)];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(data);
            return data;
        }
    }
}
