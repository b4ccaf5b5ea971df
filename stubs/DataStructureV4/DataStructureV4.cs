// Stand-in for the version 4 data-structure library (Greet.DataStructureV4), which cannot be had;
// only the members that DataFormatConverter calls. Parameters are registered in ParametersData;
// gases and resources are parsed, the other collections keep their elements by id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Greet.DataStructureV4.Entities;

namespace Greet.DataStructureV4.Properties
{
    public static class Resources
    {
        public static string XMLSchemaV4
        {
            get { return new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("XMLSchemaV4.xsd")).ReadToEnd(); }
        }
    }
}

namespace Greet.DataStructureV4
{
    public class GData
    {
        public ParametersData ParametersData = new ParametersData();
        public ElementsById InputsData = new ElementsById(), LocationsData = new ElementsById(), ModesData = new ElementsById(),
            TechnologiesData = new ElementsById(), ProcessesData = new ElementsById(), PathwaysData = new ElementsById(),
            MixesData = new ElementsById();
        public GasesData GasesData = new GasesData();
        public ResourcesData ResourcesData = new ResourcesData();
        public VehiclesData VehiclesData = new VehiclesData();
    }

    /// <summary>A collection whose elements are kept by their id.</summary>
    public class ElementsById : Dictionary<int, XmlNode>
    {
        public void ReadDB(GData data, XmlNode node)
        {
            foreach (XmlNode element in node.SelectNodes("*[@id]"))
                Add(int.Parse(element.Attributes["id"].Value), element);
        }
    }

    public class GasesData : Dictionary<int, Gas>
    {
        public void ReadDB(GData data, XmlNode node)
        {
            foreach (XmlElement element in node.SelectNodes("gas"))
                Add(int.Parse(element.GetAttribute("id")), new Gas(element));
        }
    }

    public class ResourcesData : Dictionary<int, Resource>
    {
        public void ReadDB(GData data, XmlNode node)
        {
            foreach (XmlElement element in node.SelectNodes("resource"))
                Add(int.Parse(element.GetAttribute("id")), new Resource(data, element));
        }
    }

    public class ParametersData : Dictionary<string, Parameter>
    {
        /// <summary>A parameter read from a value string; it keeps the id of the string unless that id is taken.</summary>
        public Parameter CreateRegisteredParameter(XmlAttribute attribute, string idPrefix)
        {
            return Register(new Parameter(attribute.Value), idPrefix);
        }

        public Parameter CreateRegisteredParameter(string unit, double greetValue, double userValue, string idPrefix)
        {
            return Register(new Parameter(unit, greetValue, userValue), idPrefix);
        }

        Parameter Register(Parameter parameter, string idPrefix)
        {
            for (int n = Count + 1; string.IsNullOrEmpty(parameter.Id) || ContainsKey(parameter.Id); n++)
                parameter.Id = idPrefix + "_" + n;
            Add(parameter.Id, parameter);
            return parameter;
        }
    }

    public class BasicParameters
    {
        public BasicParameters(GData data, XmlNode node)
        {
            foreach (XmlAttribute attribute in node.Attributes)
                data.ParametersData.CreateRegisteredParameter(attribute, attribute.Name);
        }
    }

    public class VehiclesData : Dictionary<int, Vehicle>
    {
        public Parameter vehicleTechnologyLag;

        public XmlNode ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("vehicles");
            node.AppendChild(doc.CreateElement("vehicle_technology_lag")).Attributes.Append(vehicleTechnologyLag.ToXmlAttribute(doc, "value"));
            foreach (Vehicle vehicle in Values)
                node.AppendChild(vehicle.ToXmlNode(doc));
            return node;
        }
    }

    public static class MathExtensions
    {
        /// <summary>Evaluates the polynomial c0 + c1 x + c2 x^2 ...</summary>
        public static double PloyVal(IList<double> coefficients, double x)
        {
            double result = 0;
            for (int i = coefficients.Count - 1; i >= 0; i--)
                result = result * x + coefficients[i];
            return result;
        }
    }
}

namespace Greet.DataStructureV4.Entities
{
    /// <summary>A value string of ten fields: greet;unit;user;unit;useOriginal;id;notes and three more.</summary>
    public class Parameter
    {
        public double GreetValue, UserValue;
        public bool UseOriginal = true;
        public string ValuePreferedUnitExpression, Id = "", Notes = "", ModifiedBy = "", ModifiedOn = "", lastField = "";
        UnitLib3.LightValue unitInSI;

        public Parameter(string unit, double greetValue, double userValue)
        {
            ValuePreferedUnitExpression = unit;
            GreetValue = greetValue;
            UserValue = userValue;
        }

        public Parameter(string valueString)
        {
            string[] f = valueString.Split(';');
            GreetValue = double.Parse(f[0], CultureInfo.InvariantCulture);
            ValuePreferedUnitExpression = f[1];
            UserValue = double.Parse(f[2], CultureInfo.InvariantCulture);
            UseOriginal = bool.Parse(f[4]);
            Id = f[5];
            Notes = f[6];
            ModifiedBy = f[7];
            ModifiedOn = f[8];
            lastField = f[9];
        }

        /// <summary>Recomputes the SI conversion of the parameter's unit.</summary>
        public void UpdateBuffers(GData data, Guid bufferUpdateId)
        {
            unitInSI = UnitLib3.Units.ToSI(1, ValuePreferedUnitExpression);
        }

        UnitLib3.LightValue UnitInSI
        {
            get
            {
                if (unitInSI == null)
                    UpdateBuffers(null, Guid.Empty);
                return unitInSI;
            }
        }

        /// <summary>The value in use, the greet value or the user value, in SI units.</summary>
        public double ValueInDefaultUnit
        {
            get { return (UseOriginal ? GreetValue : UserValue) * UnitInSI.Value; }
        }

        public UnitLib3.LightValue ToLightValue()
        {
            return new UnitLib3.LightValue(ValueInDefaultUnit, UnitInSI.Dim);
        }

        public override string ToString()
        {
            return string.Join(";", GreetValue.ToString("R", CultureInfo.InvariantCulture), ValuePreferedUnitExpression,
                UserValue.ToString("R", CultureInfo.InvariantCulture), ValuePreferedUnitExpression, UseOriginal, Id, Notes, ModifiedBy, ModifiedOn, lastField);
        }

        public XmlAttribute ToXmlAttribute(XmlDocument doc, string name)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.Value = ToString();
            return attribute;
        }

        public static UnitLib3.LightValue operator /(double value, Parameter parameter)
        {
            return value / parameter.ToLightValue();
        }

        public static UnitLib3.LightValue operator *(Parameter parameter, double value)
        {
            return parameter.ToLightValue() * value;
        }
    }

    /// <summary>Parameters by year, written as &lt;NAME&gt;&lt;entry year= value=/&gt;...</summary>
    public class ParameterTS : Dictionary<int, Parameter>
    {
        public ParameterTS() { }

        /// <summary>A time series of one registered parameter, for year 0.</summary>
        public ParameterTS(GData data, string unit, double greetValue, double userValue, string idPrefix)
        {
            Add(0, data.ParametersData.CreateRegisteredParameter(unit, greetValue, userValue, idPrefix));
        }

        public XmlElement ToXmlNode(XmlDocument doc, string name)
        {
            XmlElement node = doc.CreateElement(name);
            foreach (var entry in this)
            {
                XmlElement e = (XmlElement)node.AppendChild(doc.CreateElement("entry"));
                e.SetAttribute("year", entry.Key.ToString());
                e.Attributes.Append(entry.Value.ToXmlAttribute(doc, "value"));
            }
            return node;
        }
    }

    public class Gas
    {
        public List<int> Memberships;

        public Gas(XmlElement node)
        {
            Memberships = node.GetAttribute("memberships").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }
    }

    public class Resource
    {
        public Parameter HeatingValueLhv, Density;

        public Resource(GData data, XmlElement node)
        {
            if (node.HasAttribute("lhv"))
                HeatingValueLhv = data.ParametersData.CreateRegisteredParameter(node.Attributes["lhv"], "lhv");
            if (node.HasAttribute("density"))
                Density = data.ParametersData.CreateRegisteredParameter(node.Attributes["density"], "density");
        }

        /// <summary>Converts an amount of this resource to the given dimension, between mass and volume through the density.</summary>
        public UnitLib3.LightValue ConvertTo(uint dim, UnitLib3.LightValue amount)
        {
            if (amount.Dim == dim)
                return amount;
            UnitLib3.LightValue density = Density.ToLightValue();
            if (UnitLib3.DimensionUtils.Minus(amount.Dim, density.Dim) == dim)
                return amount * (1d / density);
            if (UnitLib3.DimensionUtils.Plus(amount.Dim, density.Dim) == dim)
                return amount * density;
            throw new ArgumentException("Cannot convert dimension " + amount.Dim + " into " + dim);
        }
    }

    public class InputResourceReference
    {
        public int ResourceId;

        public InputResourceReference(int resourceId)
        {
            ResourceId = resourceId;
        }
    }

    public class VehicleModePowerPlant
    {
        public string Name;
        public Guid UniqueID, ModeId;
        /// <summary>The vehicle whose fuel economy this plant's is relative to, -1 for none.</summary>
        public int BaseVehicle;
        public List<InputResourceReference> FuelUsed = new List<InputResourceReference>();
        public List<ParameterTS> FuelConsumptions = new List<ParameterTS>(), ChargingEfficencies = new List<ParameterTS>();
        public Dictionary<int, ParameterTS> EmissionFactors = new Dictionary<int, ParameterTS>();

        public VehicleModePowerPlant(int baseVehicle, Guid uniqueId, Guid modeId)
        {
            BaseVehicle = baseVehicle;
            UniqueID = uniqueId;
            ModeId = modeId;
        }

        internal XmlElement ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("plant");
            Vehicle.Set(node, "id", UniqueID.ToString());
            Vehicle.Set(node, "name", Name);
            if (BaseVehicle != -1)
                Vehicle.Set(node, "base_vehicle", BaseVehicle.ToString());
            for (int i = 0; i < FuelUsed.Count; i++)
            {
                XmlElement fuel = (XmlElement)node.AppendChild(doc.CreateElement("fuel"));
                fuel.SetAttribute("resource", FuelUsed[i].ResourceId.ToString());
                fuel.AppendChild(FuelConsumptions[i].ToXmlNode(doc, "consumption"));
                fuel.AppendChild(ChargingEfficencies[i].ToXmlNode(doc, "charging_efficiency"));
            }
            foreach (var emission in EmissionFactors)
                node.AppendChild(emission.Value.ToXmlNode(doc, "emission")).Attributes.Append(doc.CreateAttribute("gas")).Value = emission.Key.ToString();
            return node;
        }
    }

    public class VehicleOperationalMode
    {
        public string Name, PictureName, Notes;
        public Guid UniqueId;
        public List<VehicleModePowerPlant> Plants = new List<VehicleModePowerPlant>();
        public ParameterTS VMTShare;

        /// <summary>A new mode, with a 0 % distance share registered in the data.</summary>
        public VehicleOperationalMode(GData data)
        {
            VMTShare = new ParameterTS(data, "%", 0, 0, "vmt_share");
        }

        internal XmlElement ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("mode");
            Vehicle.Set(node, "id", UniqueId.ToString());
            Vehicle.Set(node, "name", Name);
            Vehicle.Set(node, "picture", PictureName);
            Vehicle.Set(node, "notes", Notes);
            node.AppendChild(VMTShare.ToXmlNode(doc, "vmt_share"));
            foreach (VehicleModePowerPlant plant in Plants)
                node.AppendChild(plant.ToXmlNode(doc));
            return node;
        }
    }

    public class Vehicle
    {
        public int Id;
        public string Name, PictureName, Notes, ModifiedOn, ModifiedBy;
        public Parameter UrbanShare;
        public List<VehicleOperationalMode> Modes = new List<VehicleOperationalMode>();
        public ParameterTS ElectricRange;
        public Dictionary<int, ParameterTS> NonCombustionEmissionsFactors = new Dictionary<int, ParameterTS>();

        internal static void Set(XmlElement node, string name, string value)
        {
            if (value != null)
                node.SetAttribute(name, value);
        }

        internal XmlElement ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("vehicle");
            Set(node, "id", Id.ToString());
            Set(node, "name", Name);
            Set(node, "picture", PictureName);
            node.Attributes.Append(UrbanShare.ToXmlAttribute(doc, "urban_share"));
            Set(node, "notes", Notes);
            Set(node, "modified_by", ModifiedBy);
            Set(node, "modified_on", ModifiedOn);
            foreach (VehicleOperationalMode mode in Modes)
                node.AppendChild(mode.ToXmlNode(doc));
            if (ElectricRange != null)
                node.AppendChild(ElectricRange.ToXmlNode(doc, "electric_range"));
            foreach (var emission in NonCombustionEmissionsFactors)
                node.AppendChild(emission.Value.ToXmlNode(doc, "non_combustion")).Attributes.Append(doc.CreateAttribute("gas")).Value = emission.Key.ToString();
            return node;
        }
    }
}
