/*
 * Unit tests for the engine's pure helpers: hashing and DigestInfo building, DER encoding, the
 * pipe-separated worker line format, the JSON report and the error explainer. Each test calls
 * static methods or a fresh Report and compares exact hex or text, so no test depends on another
 * or on the files made by Inputs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace DigitalCertificateTester.Tests.Unit
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Uppercase hex with no separators, so expected DER fits in one literal: { 0xAA, 0xBB }
        /// gives "AABB".
        /// </summary>
        private static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", string.Empty);
        }

        [Fact]
        public void DigestInfoCarriesTheHashOidAndTheDigest()
        {
            byte[] digest = Hashes.Compute(new byte[] { 1, 2, 3 }, "2.16.840.1.101.3.4.2.1");
            // The SHA-256 DigestInfo is a fixed prefix ending in 0420, an OCTET STRING of 32
            // bytes, followed by the digest itself.
            Assert.Equal("3031300D060960864801650304020105000420" + Hex(digest), Hex(Hashes.DigestInfo(digest, "2.16.840.1.101.3.4.2.1")));
            // Only the first 30 hex characters (15 bytes) are compared, the SHA-1 prefix whose
            // 0414 announces 20 digest bytes.
            Assert.Equal("3021300906052B0E03021A05000414", Hex(Hashes.DigestInfo(new byte[20], "1.3.14.3.2.26")).Substring(0, 30));
            // The MD5 identifier must be refused, not hashed.
            Assert.Throws<NotSupportedException>(() => Hashes.Get("1.2.840.113549.2.5"));
        }

        [Fact]
        public void DerEncodesLongLengthsAndPositiveIntegers()
        {
            // 256 bytes need the long length form: 82 says two length bytes follow and 0100 is
            // 256. Only the first 6 bytes are compared.
            Assert.Equal("048201000000", Hex(Der.OctetString(new byte[256])).Substring(0, 12));
            // Three bytes fit the short form, one length byte.
            Assert.Equal("0403AABBCC", Hex(Der.OctetString(new byte[] { 0xAA, 0xBB, 0xCC })));
            // r has a high bit (a zero is added), s has leading zeros (dropped), and zero stays one byte.
            Assert.Equal("3008020300801F020101", Hex(Der.EcdsaRawToDer(new byte[] { 0x80, 0x1F, 0x00, 0x01 })));
            // Four zero bytes split into r and s of two bytes each; both shrink to INTEGER 0
            // (020100) inside a 6-byte SEQUENCE.
            Assert.Equal("3006020100020100", Hex(Der.EcdsaRawToDer(new byte[4])));
        }

        [Fact]
        public void WorkerLinesRoundTripTheirSeparatorsAndClampTheLevel()
        {
            // The values hold a pipe, backslashes and CRLF, the characters the worker line format
            // must escape to survive.
            ReportItem item = new ReportItem("A|B", "back\\slash", "two\r\nlines|end\\", Level.Warn);
            string line = Report.ToWorkerLine(item);
            Assert.Single(line.Split('\n'));
            ReportItem back = Report.FromWorkerLine(line);
            Assert.Equal(new[] { item.Section, item.Name, item.Value }, new[] { back.Section, back.Name, back.Value });
            Assert.Equal(Level.Warn, back.Level);
            // Level 9 lies outside the known levels and is read as Error.
            Assert.Equal(Level.Error, Report.FromWorkerLine("DCT|9|s|n|v").Level);
            // A line without the DCT prefix, or with a non-numeric level, is not a report item.
            Assert.Null(Report.FromWorkerLine("Unhandled exception"));
            Assert.Null(Report.FromWorkerLine("DCT|x|s|n|v"));
        }

        [Fact]
        public void JsonEscapesValuesAndFailsOnAnError()
        {
            Report report = new Report();
            report.Add("S", "quote", "say \"hi\"\n\u0001", Level.Warn);
            Assert.Equal("{\"success\":true,\"errors\":0,\"warnings\":1,\"items\":[{\"section\":\"S\",\"name\":\"quote\",\"value\":\"say \\\"hi\\\"\\n\\u0001\",\"level\":\"warn\"}]}", report.ToJson());
            report.Add("S", "bad", "x", Level.Error);
            // One error turns success false.
            Assert.StartsWith("{\"success\":false,\"errors\":1,", report.ToJson());
        }

        [Fact]
        public void ExplainerPicksTheMostSpecificSign()
        {
            // A PKCS#11 code anywhere in the chain wins over the HRESULT of its wrapper.
            Exception wrapped = new CryptographicException("outer", new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED));
            Assert.Equal("CKR_PIN_LOCKED", ErrorExplainer.Explain(wrapped).Code);
            // A missing file names its path instead of the generic file-not-found text.
            Explanation file = ErrorExplainer.Explain(new FileNotFoundException("Could not find file '/x/y.pfx'.", "/x/y.pfx"));
            Assert.Equal("FILE", file.Code);
            Assert.Contains("/x/y.pfx", file.Summary);
            // A Win32 code is found in its HRESULT form.
            Assert.Equal("0x80070005 E_ACCESSDENIED", ErrorExplainer.Explain(new Win32Exception(5)).Code);
            // A crypto HRESULT keeps its facility: NTE_BAD_DATA is named as itself, not as access denied.
            string badData = ErrorExplainer.CodeName(unchecked((int)0x80090005));
            Assert.StartsWith("0x80090005 (", badData);
            Assert.DoesNotContain(new Win32Exception(5).Message, badData);
            // Without a code, the message text decides.
            Assert.Equal("0x80090016 NTE_BAD_KEYSET", ErrorExplainer.Explain(new InvalidOperationException("Keyset does not exist")).Code);
            Explanation unknown = ErrorExplainer.Explain(new InvalidOperationException("something else"));
            Assert.Equal("something else", unknown.Summary);
            // When no code or known text matches, the message becomes the summary with no
            // remedies.
            Assert.Empty(unknown.Remedies);
        }
    }
}
