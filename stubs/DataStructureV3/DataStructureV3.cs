// Stand-in for the version 3 data-structure library (Greet.DataStructureV3), which cannot be had;
// only the members that DataFormatConverter calls. Collections that the converter does not change
// keep their element and write it back; processes, mixes and pathways keep their element and write
// it back with what the converter set on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Greet.DataStructureV3.Entities;
using Greet.DataStructureV3.Interfaces.Enumerators;

namespace Greet.DataStructureV3.Properties
{
    public static class Resources
    {
        public static string XMLSchemaV3
        {
            get { return new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("XMLSchemaV3.xsd")).ReadToEnd(); }
        }
    }
}

namespace Greet.DataStructureV3.Interfaces.Enumerators
{
    public enum SourceType { Well, Mix, Pathway, SelectedProcess }

    public enum LossDependency { Always, Distance, Time }
}

namespace Greet.DataStructureV3
{
    public class GProject
    {
        public Dataset Dataset = new Dataset();
        public BasicParameters BasicParameters;
        public MonitorValues MonitorList;
        public XmlNode PluginsNode;
        public string Version;

        /// <summary>Writes the whole project as a plain version 3 file; the two flags of the library are not modelled.</summary>
        public void SaveProjectAs(string filename, bool flag1, bool flag2)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement greet = doc.CreateElement("greet");
            greet.SetAttribute("version", Version);
            doc.AppendChild(greet);
            greet.AppendChild(BasicParameters.ToXmlNode(doc));
            greet.AppendChild(Dataset.PicturesData.ToXmlNode(doc));
            if (MonitorList.Node != null)
                greet.AppendChild(MonitorList.ToXmlNode(doc));
            greet.AppendChild(doc.ImportNode(PluginsNode, true));
            greet.AppendChild(Dataset.ToXmlNode(doc));
            doc.Save(filename);
        }
    }

    /// <summary>An element that the converter does not change, written back as it was read.</summary>
    public class KeptNode
    {
        public XmlNode Node;

        public XmlNode ToXmlNode(XmlDocument doc)
        {
            return doc.ImportNode(Node, true);
        }
    }

    public class BasicParameters : KeptNode
    {
        public BasicParameters(Dataset dataset, XmlNode node) { Node = node; }
    }

    public class Pictures : KeptNode
    {
        public Pictures(Dataset dataset, XmlNode node, string picturesFolder) { Node = node; }
    }

    public class MonitorValues : KeptNode
    {
        public MonitorValues() { }
        public MonitorValues(Dataset dataset, XmlNode node) { Node = node; }
    }

    /// <summary>A collection that the converter does not change: its element is kept and written back.</summary>
    public class DataCollection : KeptNode
    {
        public void ReadDB(Dataset dataset, XmlNode node) { Node = node; }
    }

    public class Parameters : Dictionary<string, Parameter>
    {
        public Parameter CreateRegisteredParameter(string unitGroupName, double greetValue, double userValue, string idPrefix)
        {
            int n = Count + 1;
            while (ContainsKey(idPrefix + "_" + n))
                n++;
            var parameter = new Parameter(greetValue.ToString("R", CultureInfo.InvariantCulture) + ";" + userValue.ToString("R", CultureInfo.InvariantCulture)
                + ";True;" + unitGroupName + ";" + idPrefix + "_" + n);
            Add(parameter.Id, parameter);
            return parameter;
        }
    }

    public class Processes : Dictionary<int, AProcess>
    {
        public void ReadDB(Dataset dataset, XmlNode node)
        {
            foreach (XmlElement element in node.SelectNodes("stationary"))
                Add(Parameter.Int(element, "id"), new StationaryProcess(element));
            foreach (XmlElement element in node.SelectNodes("transportation"))
                Add(Parameter.Int(element, "id"), new TransportationProcess(element));
        }
    }

    public class Mixes : Dictionary<int, Mix>
    {
        public void ReadDB(Dataset dataset, XmlNode node)
        {
            foreach (XmlElement element in node.SelectNodes("mix"))
                Add(Parameter.Int(element, "id"), new Mix(element));
        }
    }

    public class Dataset
    {
        public DataCollection GasesData = new DataCollection(), InputsData = new DataCollection(), ResourcesData = new DataCollection(),
            LocationsData = new DataCollection(), ModesData = new DataCollection(), TechnologiesData = new DataCollection(),
            VehiclesData = new DataCollection();
        public Processes ProcessesData = new Processes();
        public Dictionary<int, Pathway> PathwaysData = new Dictionary<int, Pathway>();
        public Mixes MixesData = new Mixes();
        public Pictures PicturesData;
        public Parameters ParametersData = new Parameters();

        public XmlNode ToXmlNode(XmlDocument doc)
        {
            XmlElement data = doc.CreateElement("data");
            foreach (DataCollection kept in new[] { GasesData, InputsData, ResourcesData, LocationsData, ModesData, TechnologiesData })
                data.AppendChild(kept.ToXmlNode(doc));
            data.AppendChild(doc.CreateElement("processes"));
            foreach (AProcess process in ProcessesData.Values)
                data.LastChild.AppendChild(process.ToXmlNode(doc));
            data.AppendChild(doc.CreateElement("pathways"));
            foreach (Pathway pathway in PathwaysData.Values)
                data.LastChild.AppendChild(pathway.ToXmlNode(doc));
            data.AppendChild(VehiclesData.ToXmlNode(doc));
            data.AppendChild(doc.CreateElement("mixes"));
            foreach (Mix mix in MixesData.Values)
                data.LastChild.AppendChild(mix.ToXmlNode(doc));
            return data;
        }
    }
}

namespace Greet.DataStructureV3.Entities
{
    /// <summary>A value string of nine fields: greet;user;useOriginal;group;id;notes and three more.</summary>
    public class Parameter
    {
        public double GreetValue, UserValue;
        public bool UseOriginal;
        public string UnitGroupName, Id;
        string[] trailingFields = new string[4];

        public Parameter(string valueString)
        {
            string[] fields = valueString.Split(';');
            GreetValue = double.Parse(fields[0], CultureInfo.InvariantCulture);
            UserValue = double.Parse(fields[1], CultureInfo.InvariantCulture);
            UseOriginal = bool.Parse(fields[2]);
            UnitGroupName = fields[3];
            Id = fields.Length > 4 ? fields[4] : "";
            for (int i = 0; i < trailingFields.Length; i++)
                trailingFields[i] = fields.Length > i + 5 ? fields[i + 5] : "";
        }

        public override string ToString()
        {
            return string.Join(";", new[] { GreetValue.ToString("R", CultureInfo.InvariantCulture), UserValue.ToString("R", CultureInfo.InvariantCulture),
                UseOriginal.ToString(), UnitGroupName, Id }.Concat(trailingFields));
        }

        internal static int Int(XmlNode node, string attribute)
        {
            XmlAttribute a = node.Attributes[attribute];
            return a == null ? 0 : int.Parse(a.Value);
        }
    }

    /// <summary>Parameters by year, written as &lt;NAME&gt;&lt;entry year= value=/&gt;...</summary>
    public class ParameterTS : Dictionary<int, Parameter>
    {
        public ParameterTS() { }

        public ParameterTS(XmlNode node)
        {
            if (node != null)
                foreach (XmlNode entry in node.SelectNodes("entry"))
                    Add(Parameter.Int(entry, "year"), new Parameter(entry.Attributes["value"].Value));
        }

        /// <summary>The value of the latest year.</summary>
        public Parameter CurrentValue
        {
            get { return this[Keys.Max()]; }
        }

        public XmlElement ToXmlNode(XmlDocument doc, string name)
        {
            XmlElement node = doc.CreateElement(name);
            foreach (var entry in this)
            {
                XmlElement e = (XmlElement)node.AppendChild(doc.CreateElement("entry"));
                e.SetAttribute("year", entry.Key.ToString());
                e.SetAttribute("value", entry.Value.ToString());
            }
            return node;
        }
    }

    public class nLoss
    {
        public LossDependency Dependency;
        public Parameter Rate;
        XmlElement node;

        public nLoss(XmlElement node)
        {
            this.node = node;
            Dependency = (LossDependency)Enum.Parse(typeof(LossDependency), node.GetAttribute("dependency"));
            Rate = new Parameter(node.GetAttribute("rate"));
        }

        internal static nLoss Read(XmlNode owner)
        {
            XmlElement loss = (XmlElement)owner.SelectSingleNode("loss");
            return loss == null ? null : new nLoss(loss);
        }

        internal void Write()
        {
            node.SetAttribute("rate", Rate.ToString());
        }
    }

    public class AOutput
    {
        public Guid id;
        public int ResourceId;
        public ParameterTS DesignAmount;
        public nLoss Loss;
        protected XmlElement node;

        public AOutput(XmlElement node)
        {
            this.node = node;
            ResourceId = Parameter.Int(node, "resource");
            DesignAmount = new ParameterTS(node.SelectSingleNode("amount"));
            Loss = nLoss.Read(node);
        }

        internal void Write()
        {
            node.SetAttribute("id", id.ToString());
            Loss?.Write();
        }
    }

    public static class CoProductsElements
    {
        public enum TreatmentMethod { Allocation, Displacement, CreditProcessOutput }
    }

    public class CoProduct : AOutput
    {
        public CoProductsElements.TreatmentMethod method;

        public CoProduct(XmlElement node) : base(node)
        {
            method = (CoProductsElements.TreatmentMethod)Enum.Parse(typeof(CoProductsElements.TreatmentMethod), node.GetAttribute("method"));
        }
    }

    public class Input
    {
        public Guid id;
        public int resourceId;
        public SourceType Source;
        public Greet.UnitLib.LightValue urbanShare;
        public ParameterTS DesignAmount;
        public bool RecognizedAsMainInput;
        XmlElement node;

        public Input() { }

        public Input(XmlElement node)
        {
            this.node = node;
            resourceId = Parameter.Int(node, "resource");
            Source = (SourceType)Enum.Parse(typeof(SourceType), node.GetAttribute("source"));
        }

        public Guid Id { get { return id; } set { id = value; } }
        public int ResourceId { get { return resourceId; } set { resourceId = value; } }

        /// <summary>Sets the id on the input's element; an input made by the converter gets a new element in the process.</summary>
        internal void Write(XmlElement process)
        {
            if (node == null)
            {
                node = (XmlElement)process.AppendChild(process.OwnerDocument.CreateElement("input"));
                node.SetAttribute("resource", resourceId.ToString());
                node.SetAttribute("source", Source.ToString());
                node.SetAttribute("main", RecognizedAsMainInput.ToString());
                if (DesignAmount != null)
                    node.AppendChild(DesignAmount.ToXmlNode(process.OwnerDocument, "amount"));
            }
            node.SetAttribute("id", id.ToString());
        }
    }

    public class InputGroup
    {
        public List<Input> Shares, Group_amount_inputs;
    }

    public abstract class AProcess
    {
        public int Id;
        public AOutput MainOutput;
        public List<CoProduct> CoProducts = new List<CoProduct>();
        public Dictionary<Guid, Dictionary<Guid, double>> CarbonTransMatrix = new Dictionary<Guid, Dictionary<Guid, double>>();
        protected XmlElement node;

        protected AProcess(XmlElement node)
        {
            this.node = node;
            Id = Parameter.Int(node, "id");
            MainOutput = new AOutput((XmlElement)node.SelectSingleNode("output"));
        }

        public abstract IEnumerable<Input> FlattenInputList { get; }

        public IEnumerable<AOutput> FlattenAllocatedOutputList
        {
            get { return new[] { MainOutput }.Concat(CoProducts); }
        }

        internal static List<Input> Inputs(XmlNode node, string path)
        {
            return node.SelectNodes(path).Cast<XmlElement>().Select(e => new Input(e)).ToList();
        }

        internal virtual XmlNode ToXmlNode(XmlDocument doc)
        {
            foreach (AOutput output in FlattenAllocatedOutputList)
                output.Write();
            foreach (Input input in FlattenInputList)
                input.Write(node);
            XmlNode matrix = node.SelectSingleNode("carbon_matrix");
            if (matrix != null)
                node.RemoveChild(matrix);
            matrix = node.AppendChild(node.OwnerDocument.CreateElement("carbon_matrix"));
            foreach (var row in CarbonTransMatrix)
                foreach (var cell in row.Value)
                {
                    XmlElement e = (XmlElement)matrix.AppendChild(node.OwnerDocument.CreateElement("cell"));
                    e.SetAttribute("output", row.Key.ToString());
                    e.SetAttribute("input", cell.Key.ToString());
                    e.SetAttribute("value", cell.Value.ToString("R", CultureInfo.InvariantCulture));
                }
            return doc.ImportNode(node, true);
        }
    }

    public class StationaryProcess : AProcess
    {
        public List<Input> OtherInputs;
        public InputGroup Group;

        public StationaryProcess(XmlElement node) : base(node)
        {
            foreach (XmlElement coproduct in node.SelectNodes("coproduct"))
                CoProducts.Add(new CoProduct(coproduct));
            OtherInputs = Inputs(node, "input");
            if (node.SelectSingleNode("group") != null)
                Group = new InputGroup { Shares = Inputs(node, "group/shares/input"), Group_amount_inputs = Inputs(node, "group/input") };
        }

        public override IEnumerable<Input> FlattenInputList
        {
            get { return Group == null ? OtherInputs : OtherInputs.Concat(Group.Shares).Concat(Group.Group_amount_inputs); }
        }

        /// <summary>Fills every output by input cell of the carbon matrix that is missing with 0.</summary>
        public void RefreshMatrix()
        {
            foreach (AOutput output in FlattenAllocatedOutputList)
            {
                if (!CarbonTransMatrix.ContainsKey(output.id))
                    CarbonTransMatrix.Add(output.id, new Dictionary<Guid, double>());
                foreach (Input input in FlattenInputList)
                    if (!CarbonTransMatrix[output.id].ContainsKey(input.id))
                        CarbonTransMatrix[output.id].Add(input.id, 0);
            }
        }
    }

    public class TransportationStep
    {
        public Guid Id;
        public nLoss Loss;
        internal XmlElement node;

        public TransportationStep(XmlElement node)
        {
            this.node = node;
            Loss = nLoss.Read(node);
        }
    }

    public class TransportationProcess : AProcess
    {
        public Input MainInput = new Input();
        public Dictionary<int, TransportationStep> TransportationSteps = new Dictionary<int, TransportationStep>();

        public TransportationProcess(XmlElement node) : base(node)
        {
            foreach (XmlElement step in node.SelectNodes("step"))
                TransportationSteps.Add(TransportationSteps.Count, new TransportationStep(step));
        }

        public IEnumerable<TransportationStep> Steps
        {
            get { return TransportationSteps.Values; }
        }

        public override IEnumerable<Input> FlattenInputList
        {
            get { return new[] { MainInput }; }
        }

        internal override XmlNode ToXmlNode(XmlDocument doc)
        {
            foreach (TransportationStep step in Steps)
            {
                step.node.SetAttribute("id", step.Id.ToString());
                step.Loss?.Write();
            }
            return base.ToXmlNode(doc);
        }
    }

    public class PMOutput
    {
        public Guid Id;
        public int ResourceId;
        public string Notes;

        public XmlElement ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("output");
            node.SetAttribute("id", Id.ToString());
            node.SetAttribute("resource", ResourceId.ToString());
            if (Notes != null)
                node.SetAttribute("notes", Notes);
            return node;
        }
    }

    public class FuelProductionEntity
    {
        public int MixOrPathwayId;
        internal XmlElement node;

        public FuelProductionEntity(XmlElement node)
        {
            this.node = node;
            MixOrPathwayId = Parameter.Int(node, "ref");
        }
    }

    public class PathwayProductionEntity : FuelProductionEntity
    {
        public Guid OutputReference;

        public PathwayProductionEntity(XmlElement node) : base(node) { }
    }

    public class Mix
    {
        public int Id;
        public PMOutput output;
        public List<FuelProductionEntity> FuelProductionEntities = new List<FuelProductionEntity>();
        XmlElement node;

        public Mix(XmlElement node)
        {
            this.node = node;
            Id = Parameter.Int(node, "id");
            foreach (XmlElement entity in node.SelectNodes("pathway|mix"))
                FuelProductionEntities.Add(entity.Name == "pathway" ? new PathwayProductionEntity(entity) : new FuelProductionEntity(entity));
        }

        internal XmlNode ToXmlNode(XmlDocument doc)
        {
            node.RemoveAttribute("created_resource");
            node.PrependChild(output.ToXmlNode(node.OwnerDocument));
            foreach (var entity in FuelProductionEntities.OfType<PathwayProductionEntity>())
                entity.node.SetAttribute("output", entity.OutputReference.ToString());
            return doc.ImportNode(node, true);
        }
    }

    public class Vertex
    {
        public Guid ID;
        public int ModelID;
        /// <summary>0 for a process, 1 for a pathway, 2 for a mix.</summary>
        public int Type;

        public Vertex(int modelId)
        {
            ModelID = modelId;
        }
    }

    public class Edge
    {
        public Guid OutputVertex, OutputId, InputVertex, InputId;

        public Edge(Guid outputVertex, Guid outputId, Guid inputVertex, Guid inputId)
        {
            OutputVertex = outputVertex;
            OutputId = outputId;
            InputVertex = inputVertex;
            InputId = inputId;
        }
    }

    public class Pathway
    {
        public int Id;
        public string Name, Notes, PictureName;
        public Guid MainOutput;
        public List<PMOutput> OutputsData = new List<PMOutput>();
        public Dictionary<Guid, Vertex> VerticesData = new Dictionary<Guid, Vertex>();
        public List<Edge> EdgesData = new List<Edge>();

        /// <summary>A new pathway with an id that none of the given ids uses.</summary>
        public Pathway(int[] usedIds)
        {
            Id = usedIds.Length == 0 ? 1 : usedIds.Max() + 1;
        }

        internal XmlNode ToXmlNode(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("pathway");
            node.SetAttribute("id", Id.ToString());
            foreach (var attribute in new[] { ("name", Name), ("notes", Notes), ("picture", PictureName), ("main_output", MainOutput.ToString()) })
                if (attribute.Item2 != null)
                    node.SetAttribute(attribute.Item1, attribute.Item2);
            foreach (PMOutput output in OutputsData)
                node.AppendChild(output.ToXmlNode(doc));
            foreach (Vertex vertex in VerticesData.Values)
            {
                XmlElement e = (XmlElement)node.AppendChild(doc.CreateElement("vertex"));
                e.SetAttribute("id", vertex.ID.ToString());
                e.SetAttribute("model", vertex.ModelID.ToString());
                e.SetAttribute("type", vertex.Type.ToString());
            }
            foreach (Edge edge in EdgesData)
            {
                XmlElement e = (XmlElement)node.AppendChild(doc.CreateElement("edge"));
                e.SetAttribute("output_vertex", edge.OutputVertex.ToString());
                e.SetAttribute("output", edge.OutputId.ToString());
                e.SetAttribute("input_vertex", edge.InputVertex.ToString());
                e.SetAttribute("input", edge.InputId.ToString());
            }
            return node;
        }
    }
}
