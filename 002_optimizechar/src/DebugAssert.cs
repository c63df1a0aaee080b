using System;
using System.Diagnostics;

namespace PeterO {
    /// <summary>
    /// Checks that hold whenever the program is right; they run only in debug builds and throw
    /// when one fails.
    /// </summary>
    internal static class DebugAssert {
        [Conditional("DEBUG")]
        public static void IsTrue(bool condition) {
            if (!condition) {
                throw new InvalidOperationException("An assertion failed.");
            }
        }

        [Conditional("DEBUG")]
        public static void CheckRange(int value, int minimum, int maximum, string name) {
            if (value < minimum || value > maximum) {
                throw new ArgumentOutOfRangeException(name, value, InvariantText.Format(
                    "{0} is not in the range {1} to {2}.", name, minimum, maximum));
            }
        }
    }
}
