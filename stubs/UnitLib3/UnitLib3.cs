// Stand-in for the new unit library (UnitLib3), which cannot be had; only the members that
// DataFormatConverter and the other stand-ins call. Dimensions are packed in a uint: a 6-bit slot
// per base dimension holding a 5-bit two's complement exponent, mass in bits 0-5, length in 6-11
// and time in 12-17 (so 123009 is energy, 64 length and 192 volume).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnitLib3
{
    /// <summary>A value in SI units with its dimension.</summary>
    public class LightValue
    {
        public double Value;
        public uint Dim;

        public LightValue(double value, uint dim)
        {
            Value = value;
            Dim = dim;
        }

        public static LightValue operator +(LightValue a, LightValue b)
        {
            return new LightValue(a.Value + b.Value, a.Dim);
        }

        public static LightValue operator *(LightValue a, LightValue b)
        {
            return new LightValue(a.Value * b.Value, DimensionUtils.Plus(a.Dim, b.Dim));
        }

        public static LightValue operator *(LightValue a, double b)
        {
            return new LightValue(a.Value * b, a.Dim);
        }

        public static LightValue operator /(double a, LightValue b)
        {
            return new LightValue(a / b.Value, DimensionUtils.Flip(b.Dim));
        }
    }

    public static class DimensionUtils
    {
        const int SlotBits = 6, Slots = 5;

        static uint Combine(uint a, uint b, Func<int, int, int> exponent)
        {
            uint result = 0;
            for (int slot = 0; slot < Slots; slot++)
            {
                int shift = slot * SlotBits;
                result |= (uint)(exponent(Exponent(a, shift), Exponent(b, shift)) & 31) << shift;
            }
            return result;
        }

        static int Exponent(uint dim, int shift)
        {
            int e = (int)((dim >> shift) & 31);
            return e > 15 ? e - 32 : e;
        }

        public static uint Plus(uint a, uint b)
        {
            return Combine(a, b, (x, y) => x + y);
        }

        public static uint Minus(uint a, uint b)
        {
            return Combine(a, b, (x, y) => x - y);
        }

        public static uint Flip(uint dim)
        {
            return Combine(dim, 0, (x, y) => -x);
        }
    }

    public class Unit
    {
        public string Expression;

        public Unit(string expression)
        {
            Expression = expression;
        }
    }

    public class Quantity
    {
        public List<Unit> Units;
        public int PreferedUnitIdx;

        public Quantity(int preferedUnitIdx, params string[] expressions)
        {
            Units = expressions.Select(e => new Unit(e)).ToList();
            PreferedUnitIdx = preferedUnitIdx;
        }
    }

    public static class Units
    {
        public static Dictionary<string, Quantity> QuantityList = new Dictionary<string, Quantity>()
        {
            { "dimensionless", new Quantity(0, "") },
        };

        /// <summary>One of each unit symbol, in SI units.</summary>
        static Dictionary<string, LightValue> Symbols = new Dictionary<string, LightValue>()
        {
            { "J", new LightValue(1, 123009u) },
            { "Btu", new LightValue(1055.05585262, 123009u) },
            { "m", new LightValue(1, 64u) },
            { "mi", new LightValue(1609.344, 64u) },
            { "gal", new LightValue(0.003785411784, 192u) },
            { "g", new LightValue(0.001, 1u) },
            { "kg", new LightValue(1, 1u) },
            { "ton", new LightValue(907.18474, 1u) },
            { "s", new LightValue(1, 4096u) },
            { "h", new LightValue(3600, 4096u) },
            { "%", new LightValue(0.01, 0u) },
        };

        /// <summary>
        /// Converts a value given in a unit expression such as "mi/gal", "%" or "Btu/(ton mi)" into
        /// SI units; an empty expression is dimensionless.
        /// </summary>
        public static LightValue ToSI(double value, string expression)
        {
            var result = new LightValue(value, 0u);
            string[] parts = expression.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                foreach (string symbol in parts[i].Trim('(', ')').Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    LightValue unit = Symbols.ContainsKey(symbol) ? Symbols[symbol] : throw new ArgumentException("Unknown unit: " + symbol);
                    result = i == 0 ? result * unit : result * (1d / unit);
                }
            }
            return result;
        }
    }

    public static class ConversionFromOLDUnitLib
    {
        static Dictionary<string, string> unitFormulas = new Dictionary<string, string>()
        {
            { "joules", "J" }, { "btu", "Btu" }, { "meters", "m" }, { "miles", "mi" }, { "gallons", "gal" },
            { "grams", "g" }, { "kilograms", "kg" }, { "tons", "ton" }, { "percent", "%" }, { "seconds", "s" },
            { "hours", "h" },
        };

        static Dictionary<string, string> quantities = new Dictionary<string, string>()
        {
            { "unitless", "dimensionless" }, { "date", "dimensionless" },
        };

        /// <summary>The new unit expression for an old unit name.</summary>
        public static string NewUnitFormula(string oldUnit)
        {
            return unitFormulas[oldUnit];
        }

        /// <summary>The new quantity name for an old group name that the old unit library did not have.</summary>
        public static string NewQuantityFromGroup(string group)
        {
            return quantities.ContainsKey(group) ? quantities[group] : group;
        }
    }
}
