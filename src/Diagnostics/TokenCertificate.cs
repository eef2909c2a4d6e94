/*
 * Pairs a certificate with the slot and token it came from. ToString shows the slot index and
 * token label, then the object label with the certificate's simple name, or the name alone when
 * the label is empty.
 */
using System.Security.Cryptography.X509Certificates;

namespace DigitalCertificateTester.Diagnostics
{
    internal sealed class TokenCertificate
    {
        public int SlotIndex;
        public ulong SlotId;
        public string TokenLabel;
        public string Label;
        public byte[] Id;
        public X509Certificate2 Certificate;

        public override string ToString()
        {
            string name = Certificate.GetNameInfo(X509NameType.SimpleName, false);
            return "Slot " + SlotIndex + " (" + TokenLabel + ") - " + (string.IsNullOrEmpty(Label) ? name : Label + " / " + name);
        }
    }
}
