/*
 * Clamps a value into [min, max]. Math.Min is applied last, so when min exceeds max the result is
 * max.
 */
using System;
using System.Linq;

namespace Ixririo.Lib {
    public class MathUtil {

        public static int CheckInt(int value, int min, int max) {
            return Math.Min(Math.Max(value, min), max);
        }
        public static double CheckDouble(double value, double min, double max) {
            return Math.Min(Math.Max(value, min), max);
        }

    }

}
