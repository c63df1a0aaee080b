using System;
using System.Globalization;

namespace PeterO {
    internal static class InvariantText {
        /// <summary>
        /// String.Format with the invariant culture, so that numbers read the same everywhere.
        /// </summary>
        public static string Format(string format, params object[] args) {
            return String.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
