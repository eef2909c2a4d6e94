using System;
using System.Collections.Generic;
using System.Linq;

namespace DigitalCertificateTester.Engine
{
    /// <summary>The few DER encodings the signers need.</summary>
    internal static class Der
    {
        /// <summary>One TLV with a definite length: short form below 128, long form above.</summary>
        public static byte[] Encode(byte tag, byte[] content)
        {
            List<byte> result = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                result.Add((byte)content.Length);
            }
            else
            {
                List<byte> length = new List<byte>();
                for (int n = content.Length; n > 0; n >>= 8)
                    length.Insert(0, (byte)n);
                result.Add((byte)(0x80 | length.Count));
                result.AddRange(length);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        public static byte[] OctetString(byte[] value)
        {
            return Encode(0x04, value);
        }

        /// <summary>
        /// An ECDSA signature in the IEEE P1363 form r||s (two halves of equal length) as the DER
        /// SEQUENCE of two INTEGERs that X.509 and CMS use.
        /// </summary>
        public static byte[] EcdsaRawToDer(byte[] raw)
        {
            int half = raw.Length / 2;
            byte[] r = Integer(raw.Take(half).ToArray());
            byte[] s = Integer(raw.Skip(half).ToArray());
            return Encode(0x30, r.Concat(s).ToArray());
        }

        /// <summary>
        /// An unsigned big-endian number as a DER INTEGER: leading zeros dropped, one zero added
        /// back when the high bit is set, so the value stays positive.
        /// </summary>
        private static byte[] Integer(byte[] value)
        {
            byte[] trimmed = value.SkipWhile(b => b == 0).ToArray();
            if (trimmed.Length == 0 || (trimmed[0] & 0x80) != 0)
                trimmed = new byte[] { 0 }.Concat(trimmed).ToArray();
            return Encode(0x02, trimmed);
        }
    }
}
