using System;
using System.Collections.Generic;

namespace DigitalCertificateTester.Diagnostics
{
    /// <summary>
    /// One diagnosis attached to a failure code: a summary, its possible
    /// causes, the remedies and the technical detail.
    /// </summary>
    internal sealed class Explanation
    {
        /// <summary>
        /// Every text field starts empty, not null. The two lists are fixed instances that callers
        /// fill.
        /// </summary>
        public string Code = String.Empty;
        public string Summary = String.Empty;
        public readonly List<string> Causes = new List<string>();
        public readonly List<string> Remedies = new List<string>();
        public string Technical = String.Empty;
    }
}
