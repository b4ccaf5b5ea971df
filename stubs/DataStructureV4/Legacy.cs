// Stand-in for the legacy vehicles of the version 4 data-structure library
// (Greet.DataStructureV4.Entities.Legacy), which cannot be had; only the members that
// DataFormatConverter calls. It reads the vehicles of a version 3 file.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Greet.DataStructureV4.Entities.Legacy
{
    public class V3OLDVehicles : Dictionary<int, V3OLDVehicle>
    {
        public void ReadDB(GData data, XmlNode vehiclesNode)
        {
            foreach (XmlElement vehicle in vehiclesNode.SelectNodes("vehicle"))
                Add(int.Parse(vehicle.GetAttribute("id")), new V3OLDVehicle(data, vehicle));
        }

        internal static Parameter Read(GData data, XmlElement node, string attribute)
        {
            return node.HasAttribute(attribute) ? data.ParametersData.CreateRegisteredParameter(node.Attributes[attribute], "veh") : null;
        }

        internal static string Text(XmlElement node, string attribute)
        {
            return node.HasAttribute(attribute) ? node.GetAttribute(attribute) : null;
        }
    }

    public class V3OLDVehicle
    {
        public int Id, BaseMpgVehicleId, BaseEmissionVehicleId;
        public string Name, PictureName, Notes, ModifiedBy, ModifiedOn;
        public Parameter UrbanShareDV, ChargerEfficiency;
        public Dictionary<string, V3OLDVehicleMode> Modes = new Dictionary<string, V3OLDVehicleMode>();

        public V3OLDVehicle(GData data, XmlElement node)
        {
            Id = int.Parse(node.GetAttribute("id"));
            Name = V3OLDVehicles.Text(node, "name");
            PictureName = V3OLDVehicles.Text(node, "picture");
            UrbanShareDV = V3OLDVehicles.Read(data, node, "urban_share");
            BaseMpgVehicleId = int.Parse(node.GetAttribute("base_mpg"));
            BaseEmissionVehicleId = int.Parse(node.GetAttribute("base_emission"));
            ChargerEfficiency = V3OLDVehicles.Read(data, node, "charger_efficiency");
            Notes = V3OLDVehicles.Text(node, "notes");
            ModifiedBy = V3OLDVehicles.Text(node, "modified_by");
            ModifiedOn = V3OLDVehicles.Text(node, "modified_on");
            foreach (XmlElement mode in node.SelectNodes("mode"))
                Modes.Add(mode.GetAttribute("name"), mode.GetAttribute("name") == "cd" ? new V3OLDCDMode(data, mode) : new V3OLDVehicleMode(data, mode));
        }
    }

    public class V3OLDVehicleMode
    {
        public string Name, Notes;
        public int _mpggeRef;
        public Dictionary<InputResourceReference, double> FuelsUsed = new Dictionary<InputResourceReference, double>();
        /// <summary>Fuel economy by year; null for a mode that gives none.</summary>
        public Dictionary<int, Parameter> Mpg;
        public Dictionary<int, V3OLDTechnology> Technologies = new Dictionary<int, V3OLDTechnology>();

        public V3OLDVehicleMode(GData data, XmlElement node)
        {
            Name = node.GetAttribute("name");
            Notes = V3OLDVehicles.Text(node, "notes");
            _mpggeRef = int.Parse(node.GetAttribute("mpgge_ref"));
            foreach (XmlElement fuel in node.SelectNodes("fuel"))
                FuelsUsed.Add(new InputResourceReference(int.Parse(fuel.GetAttribute("resource"))), double.Parse(fuel.GetAttribute("share"), CultureInfo.InvariantCulture));
            foreach (XmlElement mpg in node.SelectNodes("mpg"))
                (Mpg = Mpg ?? new Dictionary<int, Parameter>()).Add(int.Parse(mpg.GetAttribute("year")), V3OLDVehicles.Read(data, mpg, "value"));
            foreach (XmlElement technology in node.SelectNodes("technology"))
                Technologies.Add(int.Parse(technology.GetAttribute("year")), new V3OLDTechnology(data, technology));
        }
    }

    public class V3OLDTechnology
    {
        public Dictionary<int, V3OLDEmission> EmissionsFactors = new Dictionary<int, V3OLDEmission>();

        public V3OLDTechnology(GData data, XmlElement node)
        {
            foreach (XmlElement emission in node.SelectNodes("emission"))
                EmissionsFactors.Add(int.Parse(emission.GetAttribute("gas")), new V3OLDEmission { EmParameter = V3OLDVehicles.Read(data, emission, "value") });
        }
    }

    public class V3OLDEmission
    {
        public Parameter EmParameter;
    }

    public class V3OLDVehicleFuel
    {
        public InputResourceReference InputResourceRef;
    }

    /// <summary>A charge depleting mode: electricity and consumption tables instead of a fuel economy.</summary>
    public class V3OLDCDMode : V3OLDVehicleMode
    {
        public V3OLDVehicleFuel ElectricityUsed;
        public Dictionary<int, V3OLDConsumptions> Consumptions = new Dictionary<int, V3OLDConsumptions>();

        public V3OLDCDMode(GData data, XmlElement node) : base(data, node)
        {
            ElectricityUsed = new V3OLDVehicleFuel { InputResourceRef = new InputResourceReference(int.Parse(((XmlElement)node.SelectSingleNode("electricity")).GetAttribute("resource"))) };
            foreach (XmlElement consumption in node.SelectNodes("consumption"))
                Consumptions.Add(int.Parse(consumption.GetAttribute("year")), new V3OLDConsumptions(data, consumption));
        }
    }

    /// <summary>The tables of one year, by name: fuel_consumption, electricity_consumption and electric_range.</summary>
    public class V3OLDConsumptions
    {
        public Dictionary<string, V3OLDConsumption> tables = new Dictionary<string, V3OLDConsumption>();

        public V3OLDConsumptions(GData data, XmlElement node)
        {
            foreach (XmlElement row in node.ChildNodes.OfType<XmlElement>())
            {
                if (!tables.ContainsKey(row.Name))
                    tables.Add(row.Name, new V3OLDConsumption());
                tables[row.Name].Add(V3OLDVehicles.Read(data, row, "distance"), V3OLDVehicles.Read(data, row, "value"));
            }
        }
    }

    /// <summary>A table of values by distance.</summary>
    public class V3OLDConsumption : Dictionary<Parameter, Parameter>
    {
    }
}
