// Stand-in for the old unit library (Greet.UnitLib), which cannot be had; only the members that
// DataFormatConverter calls. Quantities are named by their old group names, and each shows its
// unit as old unit names joined by '/'.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Greet.UnitLib
{
    public class Quantity
    {
        public string DisplayUnitStr;

        public Quantity(string displayUnitStr)
        {
            DisplayUnitStr = displayUnitStr;
        }
    }

    public static class Units
    {
        public static Dictionary<string, Quantity> QuantityList = new Dictionary<string, Quantity>()
        {
            { "energy", new Quantity("btu") },
            { "percentage", new Quantity("percent") },
            { "distance", new Quantity("miles") },
            { "mass", new Quantity("grams") },
            { "speed", new Quantity("miles/hours") },
            { "fuel_economy", new Quantity("miles/gallons") },
            { "emission_factor", new Quantity("grams/miles") },
            { "heating_value_volume", new Quantity("btu/gallons") },
            { "heating_value_mass", new Quantity("joules/kilograms") },
            { "density", new Quantity("grams/gallons") },
            { "energy_intensity", new Quantity("btu/tons/miles") },
            { "energy_distance", new Quantity("btu/miles") },
            { "percent_distance", new Quantity("percent/meters") },
            { "percent_time", new Quantity("percent/seconds") },
        };
    }

    /// <summary>A value with the unit it is given in; the unit may also be given by its quantity name.</summary>
    public class LightValue
    {
        public double Value;
        public string QuantityName;

        public LightValue(string unit, double value)
        {
            Value = value;
            if (Units.QuantityList.ContainsKey(unit))
                QuantityName = unit;
            else
                QuantityName = Units.QuantityList.FirstOrDefault(q => q.Value.DisplayUnitStr == unit).Key
                    ?? throw new ArgumentException("Unknown unit: " + unit);
        }
    }
}
