// Stand-in for the version 2 data-structure library (Greet.DataStructureV2), which cannot be had;
// only the members that DataFormatConverter calls. It reads the mixes, processes and pathways of a
// version 2 file and keeps the loaded document.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Greet.ConvenienceLib;
using Greet.DataStructureV2.Interfaces;
using Greet.DataStructureV2.Interfaces.Enumerators;

namespace Greet.DataStructureV2.Properties
{
    public static class Resources
    {
        public static string XMLSchemaV2
        {
            get { return new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("XMLSchemaV2.xsd")).ReadToEnd(); }
        }
    }
}

namespace Greet.DataStructureV2.Interfaces.Enumerators
{
    public enum SourceType { Mix, Pathway }
}

namespace Greet.DataStructureV2.Interfaces
{
    public interface IProcess
    {
        ProcessOutput MainOutput { get; }
        CarbonTransMatrix CarbonTransMatrix { get; }
    }
}

namespace Greet.DataStructureV2
{
    public class GProject
    {
        public XmlDocument LoadedDocument;
        public string Version;
        public Dataset Dataset = new Dataset();

        /// <summary>Loads a version 2 file, plain or gzip.</summary>
        public void Load(string filename)
        {
            LoadedDocument = new XmlDocument();
            LoadedDocument.XmlResolver = null;
            using (FileStream file = File.OpenRead(filename))
            {
                try
                {   LoadedDocument.Load(file);   }
                catch (XmlException)
                {
                    MemoryStream xml = new MemoryStream();
                    CompDecomp.Decompress(file, xml);
                    xml.Position = 0;
                    LoadedDocument.Load(xml);
                }
            }
            Version = LoadedDocument.DocumentElement.GetAttribute("version");
            Dataset.Read(LoadedDocument.SelectSingleNode("greet/data"));
        }
    }

    public class Dataset
    {
        XmlNode dataNode;
        public Dictionary<int, Mix> MixesData = new Dictionary<int, Mix>();
        public Dictionary<int, IProcess> ProcessesData = new Dictionary<int, IProcess>();
        public Dictionary<int, Pathway> PathwaysData = new Dictionary<int, Pathway>();

        internal static int Int(XmlNode node, string attribute)
        {
            XmlAttribute a = node.Attributes[attribute];
            return a == null ? 0 : int.Parse(a.Value);
        }

        internal void Read(XmlNode data)
        {
            dataNode = data;
            foreach (XmlNode node in data.SelectNodes("mixes/mix"))
                MixesData.Add(Int(node, "id"), new Mix { Id = Int(node, "id"), _createdResource = Int(node, "created_resource") });
            foreach (XmlNode node in data.SelectNodes("processes/*"))
                ProcessesData.Add(Int(node, "id"), new Process(node));
            foreach (XmlNode node in data.SelectNodes("pathways/pathway"))
                PathwaysData.Add(Int(node, "id"), new Pathway(node));
        }

        /// <summary>The dataset's data element, imported into the given document.</summary>
        public XmlNode ToXmlNode(XmlDocument doc, bool deep)
        {
            return doc.ImportNode(dataNode, deep);
        }
    }

    public class Mix
    {
        public int Id;
        public int _createdResource;
    }

    public class ProcessOutput
    {
        public int id;
    }

    /// <summary>The carbon matrix: a row per output (main output first), a column per input.</summary>
    public class CarbonTransMatrix
    {
        double[,] cells;

        public CarbonTransMatrix(XmlNode matrix)
        {
            List<double[]> rows = new List<double[]>();
            if (matrix != null)
                foreach (XmlNode row in matrix.SelectNodes("row"))
                    rows.Add(row.InnerText.Split(new char[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            cells = new double[rows.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Length)];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    cells[r, c] = rows[r][c];
        }

        public int RowsCount { get { return cells.GetLength(0); } }
        public int ColsCount { get { return cells.GetLength(1); } }
        public double this[int row, int col] { get { return cells[row, col]; } }
    }

    public class Process : IProcess
    {
        public ProcessOutput MainOutput { get; private set; }
        public CarbonTransMatrix CarbonTransMatrix { get; private set; }

        public Process(XmlNode node)
        {
            XmlNode output = node.SelectSingleNode("output");
            MainOutput = new ProcessOutput { id = output == null ? 0 : Dataset.Int(output, "id") };
            CarbonTransMatrix = new CarbonTransMatrix(node.SelectSingleNode("carbon_matrix"));
        }
    }

    public class ProcessReference
    {
        public int ModelId;
    }

    public class PathwayFeed
    {
        public int MixOrPathwayID;
        public SourceType SourceType;
    }

    public class Pathway
    {
        public int Id;
        public string Name, Notes, PictureName;
        public List<ProcessReference> ProcessReferences = new List<ProcessReference>();
        public PathwayFeed FeedForPathway;

        public Pathway(XmlNode node)
        {
            Id = Dataset.Int(node, "id");
            Name = node.Attributes["name"]?.Value;
            Notes = node.Attributes["notes"]?.Value;
            PictureName = node.Attributes["picture"]?.Value;
            XmlNode feed = node.SelectSingleNode("feed");
            if (feed != null)
                FeedForPathway = new PathwayFeed { MixOrPathwayID = Dataset.Int(feed, "ref"), SourceType = (SourceType)System.Enum.Parse(typeof(SourceType), feed.Attributes["source"].Value) };
            foreach (XmlNode process in node.SelectNodes("process"))
                ProcessReferences.Add(new ProcessReference { ModelId = Dataset.Int(process, "ref") });
        }
    }
}
