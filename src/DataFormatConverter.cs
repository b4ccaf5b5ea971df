/*
 * Detects which data format version a model file uses and upgrades it one version at a time to the
 * last entry in KnownVersions. Detection loads the whole file into memory and parses it as XML,
 * either directly or after decompression. It then validates the result against the V4, V3 and V2
 * schemas in that order. Convert acts on the detected version: a version-2 file is rebuilt through
 * the V2 and V3 object models and saved, while a version-3 file is first rewritten line by line
 * with a regular expression and then patched as an XML document. UpgradeToLatestVersion makes a
 * backup and chains one Convert call per version step, passing each output path on as the next
 * step's input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Schema;

using Greet.ConvenienceLib;
using Greet.DataStructureV3;
using Greet.DataStructureV3.Entities;
using Greet.DataStructureV3.Interfaces.Enumerators;

using V4 = Greet.DataStructureV4;
using V4Entities = Greet.DataStructureV4.Entities;
using V4Legacy = Greet.DataStructureV4.Entities.Legacy;

namespace Greet.Model.DataConverter
{
    public static class DataFormatConverter
    {
        /// <summary>
        /// Versions in ascending order. UpgradeToLatestVersion uses the index of the detected
        /// version and treats the last entry as current, so the list must stay sorted and each
        /// entry needs a matching branch in Convert. The list is public and mutable, so changing it
        /// at run time changes which files count as up to date.
        /// </summary>
        public static List<float> KnownVersions = new List<float>() {   2f,
                                                                        3f, 
                                                                        4f};

        /// <summary>
        /// Given a full file path, returns the data version, or -1 if it cannot be determined
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static float FindVersion(string filename)
        {
            // Only the version is returned; the type, compression flag and re-serialized XML
            // stream that FindProperties also produces are discarded. A path that does not exist
            // gives -1 without opening anything, and a file whose content is not recognized gives
            // -1 through FindProperties.
            string type = "";
            bool compressed = false;
            MemoryStream databaseObject;
            FileInfo fi = new FileInfo(filename);
            if (fi.Exists)
            {
                return FindProperties(fi, out type, out compressed, out databaseObject);
            }
            else
                return -1f;
        }

        /// <summary>
        /// Reads one version of the data file, and converts it into another version
        /// If no conversion is necessary will do a simple copy
        /// </summary>
        /// <param name="filenameIn"></param>
        /// <param name="filenameOut"></param>
        /// <param name="versionOut"></param>
        /// <returns></returns>
        public static bool Convert(string filenameIn, string filenameOut, float versionOut)
        {
            // Returns true only when a version-2 or version-3 input was converted. A version-4
            // input is copied instead and the result stays false, and a file detected as -1 writes
            // nothing and returns false. Only one version step is taken per call, so a version-2
            // file becomes version 3.
            bool bConverted = false;

            FileInfo fi = new FileInfo(filenameIn);
            string type;
            bool compressed;
            MemoryStream innerMsIgnored;
            // The in-memory stream produced during detection is not used here; each converter
            // reopens the input from its path.
            float versionIn = FindProperties(fi, out type, out compressed, out innerMsIgnored);


            // Exact float comparison works because detection only ever assigns the literal values
            // -1, 2, 3 or 4.
            if (versionIn == 2)
            {
                if (type != "xml") throw new Exception("Expected type xml for version: " + versionIn + ", received type " + type);
                V2_V3(filenameIn, filenameOut);
                bConverted = true;
            }
            else if (versionIn == 3)
            {
                if (type != "xml") throw new Exception("Expected type xml for version: " + versionIn + ", received type " + type);
                V3_V4(filenameIn, filenameOut);
                bConverted = true;
            }
            else if (versionIn == 4)
            {
                if (type != "xml") throw new Exception("Expected type xml for version: " + versionIn + ", received type " + type);
                // Any exception from the copy is swallowed, including the IOException File.Copy
                // throws when filenameOut already exists, and the method still returns false.
                try
                {   File.Copy(filenameIn, filenameOut);   }
                catch
                {   }
            }

            return bConverted;
        }

        /// <summary>
        /// Determines the type and properties of the data file
        /// For now we are handling XML files with optional compression
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="type"></param>
        /// <param name="compressed"></param>
        static float FindProperties(FileInfo filename, out string type, out bool compressed, out MemoryStream databaseObject)
        {
            // The defaults describe an unrecognized file (version -1, type "unknown", not
            // compressed, no stream) and are returned unchanged when no format check succeeds.
            float version = -1f;
            type = "unknown";
            compressed = false;
            databaseObject = default(MemoryStream);

            //First load the file into memory
            using (MemoryStream ms = new MemoryStream())
            {
                // The file is opened read-only and copied whole into memory, so each format check
                // can rewind the same bytes instead of reopening the file.
                using (FileStream fs = new FileStream(filename.FullName, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, (int)fs.Length);
                    ms.Write(buffer, 0, (int)fs.Length);
                    // Rewinding leaves the stream ready for reading, although XmlCheckFormat also
                    // resets Position itself before its first load.
                    ms.Position = 0;
                }

                //Check for an xml format file
                if (XmlCheckFormat(ms, out version, out compressed, out databaseObject))
                {
                    // XML is the first format tried; on success the version is the one whose
                    // schema validated.
                    type = "xml";
                    return version;
                }

                //Check for a sqlite format file
                if (SqLiteCheckFormat(ms, out version, out compressed, out databaseObject))
                {
                    type = "sqlite";
                    return version;
                }
            }

            return version;
        }

        static bool SqLiteCheckFormat(MemoryStream ms, out float version, out bool compressed, out MemoryStream sqliteStream)
        {
            version = -1f;
            compressed = false;
            sqliteStream = default(MemoryStream);
            return false;
        }

        static bool XmlCheckFormat(MemoryStream ms, out float version, out bool compressed, out MemoryStream xmlStream)
        {
            // Returns true only when the content parses as XML, plain or after decompression, and
            // validates against one of the three bundled schemas. Any exception, such as a failed
            // decompression or a parse error in the decompressed data, yields false with version
            // -1. On success xmlStream holds the document re-saved as plain XML, and the schema
            // tests read that stream.
            version = -1;
            compressed = false;
            xmlStream = default(MemoryStream);

            try
            {
                XmlDocument xml = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading.
                xml.XmlResolver = null;
                xmlStream = new MemoryStream();


                //Two ways to load and cast it, we should try with straight XML first, then with GZip
                try
                {
                    //Try without compression
                    ms.Position = 0;
                    // If this parse throws, the catch treats the content as compressed and
                    // decompresses the same stream. A failure there reaches the outer catch, and
                    // the file counts as not XML.
                    xml.Load(ms);
                    // Saving the parsed document gives a plain XML copy, so the schema tests read
                    // uncompressed text however the file was stored.
                    xml.Save(xmlStream);
                }
                catch
                {
                    //If failed try gzip
                    MemoryStream ms2 = new MemoryStream();
                    CompDecomp.Decompress(ms, ms2);
                    ms2.Position = 0;
                    xml.Load(ms2);
                    xml.Save(xmlStream);
                    // The flag is set only after the decompressed content has loaded successfully.
                    compressed = true;
                }

                //Resulting XML sturcture can be tested against the schemas


                //version 4
                if (TestSchema(xmlStream, Greet.DataStructureV4.Properties.Resources.XMLSchemaV4))
                {
                    // The newest schema is tried first, so a document valid under several schemas
                    // reports the highest version. The same xmlStream is reused for each test
                    // because TestSchema rewinds it.
                    version = 4;
                    return true;
                }

                //version 3
                if (TestSchema(xmlStream, Greet.DataStructureV3.Properties.Resources.XMLSchemaV3))
                {
                    version = 3;
                    return true;
                }

                //version 2
                if (TestSchema(xmlStream, Greet.DataStructureV2.Properties.Resources.XMLSchemaV2))
                {
                    version = 2;
                    return true;
                }

                return false; //Will mean the file is not an xml but may support other formats
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Given an xml stream and an xml schema tests whether the xml matches that schema
        /// </summary>
        /// <param name="xmlStream"></param>
        /// <param name="schemaRef"></param>
        /// <returns></returns>
        static bool TestSchema(MemoryStream xmlStream, string schemaRef)
        {
            // The schema text is parsed, then the XML is loaded through a validating reader. No
            // handler is attached to those reader settings, so the first validation error throws
            // and the method returns false. The later XmlDocument.Validate pass sends its findings
            // to ValidationCallback, which only prints them, so a document that got through the
            // reader returns true. Schema problems found by XmlSchema.Read also go to the
            // callback, but schema text that is not well-formed XML still throws and gives false.
            try
            {
                StringReader schemaStream = new StringReader(schemaRef);
                XmlSchema xschema = XmlSchema.Read(schemaStream, new ValidationEventHandler(ValidationCallback));

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.Schemas.Add(xschema);
                settings.ValidationType = ValidationType.Schema;
                // Rewinding is needed because the stream is shared across successive TestSchema
                // calls and the previous read left it at its end.
                xmlStream.Position = 0;

                XmlReader reader = XmlReader.Create(xmlStream, settings);

                XmlDocument document = new XmlDocument();
                document.Load(reader);

                document.Schemas.Add(xschema);
                document.Validate(new ValidationEventHandler(ValidationCallback));
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Validation Event Handler
        static void ValidationCallback(object sender, ValidationEventArgs args)
        {
            // Warnings and errors are only written to the console with a prefix. Nothing is
            // thrown, so anything routed here never changes a validation result.
            if (args.Severity == XmlSeverityType.Warning)
                Console.Write("WARNING: ");
            else if (args.Severity == XmlSeverityType.Error)
                Console.Write("ERROR: ");
            Console.WriteLine(args.Message);
        }

        /// <summary>
        /// Reads a .greet file of version 2, and saves it as a .greet file of version 3
        /// </summary>
        /// <param name="documentIn"></param>
        /// <param name="documentOut"></param>
        static void V2_V3(string documentIn, string documentOut)
        {
            // Loads the version-2 project, serializes its dataset to an XML node and reads each
            // section into a new version-3 project. Mixes and processes are read before the code
            // that assigns their Guids; resources, technologies and vehicles are read afterwards.
            // The method then builds deterministic Guids for mix outputs, transport steps and
            // process inputs and outputs, and rebuilds the carbon transfer matrices keyed by those
            // Guids. Finally it builds pathway graphs of vertices and edges, points mix entries at
            // pathway outputs, sets loss units and saves. The first exception anywhere stops the
            // conversion before anything is written.
            DataStructureV2.GProject gProject2 = new DataStructureV2.GProject();
            GProject gProject3 = new GProject();

            gProject2.Load(documentIn);

            //copy the base parameters
            gProject3.BasicParameters = new BasicParameters(gProject3.Dataset, gProject2.LoadedDocument.SelectSingleNode("greet/basic_parameters"));
            // Pictures, like the basic parameters above, are read straight from nodes of the
            // version-2 document rather than from the re-serialized dataset.
            gProject3.Dataset.PicturesData = new Pictures(gProject3.Dataset, gProject2.LoadedDocument.SelectSingleNode("greet/pictures"), "");

            //The create monitors list
            XmlNode monitoredNode = gProject2.LoadedDocument.SelectSingleNode("greet/monitored");
            // A missing monitored section yields an empty monitor list instead of a null one.
            if (monitoredNode != null)
                gProject3.MonitorList = new MonitorValues(gProject3.Dataset, monitoredNode);
            else
                gProject3.MonitorList = new MonitorValues();

            // The plugins section is carried over as the raw XmlNode from the version-2 document,
            // without being parsed.
            gProject3.PluginsNode = gProject2.LoadedDocument.SelectSingleNode("greet/plugins");


            //Write the legacy dataset into an XML node, then create the database objects from that.
            XmlNode projectXmlV2 = gProject2.Dataset.ToXmlNode(gProject2.LoadedDocument, true);

            // Each ReadDB picks its section by name from the node serialized from the version-2
            // dataset.
            gProject3.Dataset.GasesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("gases"));
            gProject3.Dataset.InputsData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("inputs"));
            gProject3.Dataset.LocationsData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("locations"));
            
            // Mixes must be read before the loop below. That loop looks up each version-3 mix by
            // its version-2 id, so both datasets must hold the same mix ids.
            gProject3.Dataset.MixesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("mixes"));

            // Receives every generated Guid with its object. Dictionary.Add throws
            // ArgumentException on a repeated key, so any two generated ids that coincide stop the
            // conversion.
            Dictionary<Guid, object> guidsByObject = new Dictionary<Guid, object>();

            //Reconstruct the unique IDs of the mixes objects
            foreach (var v2Mix in gProject2.Dataset.MixesData.Values)
            {
                var v3Mix = gProject3.Dataset.MixesData[v2Mix.Id];

                // The mix output id puts the mix id in the first field and uses a fixed trailing
                // byte array that differs from the all-zero one given to process outputs. Mix 12
                // and process 12 therefore get different Guids.
                var p = new PMOutput {ResourceId = v2Mix._createdResource, Id = new Guid(v3Mix.Id, 0, 0, new Byte[] {0, 0, 255, 0, 0, 0, 0, 0})};

                guidsByObject.Add(p.Id, p);

                
                v3Mix.output = p;
            }

            // Processes are read only after the mix outputs exist. Both the transport step loop
            // and the input/output loop below need ProcessesData filled.
            gProject3.Dataset.ModesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("modes"));

            gProject3.Dataset.ProcessesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("processes"));


            //I the case of trasnportationProcesses we need to assing Guid to the steps
            foreach (var v3 in gProject3.Dataset.ProcessesData.Values)
            {
                if (v3 is TransportationProcess)
                {
                    //The steps need ids
                    var tp = v3 as TransportationProcess;
                    short x = 0;
                    foreach (var v3step in tp.TransportationSteps.Values)
                    {
                        // Step ids combine the process id, a fixed second field and the step's
                        // position x, which restarts at 0 for each process. Process 40 with three
                        // steps gives Guid(40, 206, 0, zeros), Guid(40, 206, 1, zeros) and
                        // Guid(40, 206, 2, zeros).
                        v3step.Id = new Guid(v3.Id, 206, x, new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                        guidsByObject.Add(v3step.Id, v3step);

                        x++;
                    }
                }
            }

            //Assignd guids to the inputs/outputs of each process
            var guidList = new List<Guid>();
            // guidList is shared by all processes, so the duplicate checks below compare each new
            // input or output id against every id generated so far, not only against those of the
            // same process.
            foreach (var v3 in gProject3.Dataset.ProcessesData.Values)
            {
                // Both maps turn a row or column index of the version-2 carbon transfer matrix
                // into the Guid now given to that output or input. Outputs use 0 for the main
                // output and 1 onward for co-products; inputs count from 0.
                var inputs = new Dictionary<int, Guid>(); //int is the index in the v2 carbon trans matrix
                var outputs = new Dictionary<int, Guid>();


                // The version-2 stationary matrix is refreshed before the bottom of this loop
                // reads it, but only when the process exists in version 2 and its main output id
                // is not 0.
                if (gProject2.Dataset.ProcessesData.ContainsKey(v3.Id) && gProject2.Dataset.ProcessesData[v3.Id].MainOutput.id != 0)
                    if (gProject2.Dataset.ProcessesData[v3.Id] is StationaryProcess)
                        (gProject2.Dataset.ProcessesData[v3.Id] as StationaryProcess).RefreshMatrix(); //Skipped when main output is Id = 0

                if (v3 is TransportationProcess)
                {
                    var proc = v3 as TransportationProcess;

                    // A transport process gets one output and one input. Both put the process id
                    // in the first field, and the input's different second field keeps it apart
                    // from the output id Guid(id, 0, 0, zeros).
                    proc.MainOutput.id = new Guid(v3.Id, 0, 0, new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                    guidsByObject.Add(proc.MainOutput.id, proc.MainOutput);

                    outputs.Add(0, proc.MainOutput.id);

                    if (!guidList.Contains(proc.MainOutput.id))
                        guidList.Add(proc.MainOutput.id);
                    else
                        throw new Exception("Guid already exists");

                    proc.MainInput.id = new Guid(v3.Id, 4369, 0, new Byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });
                    guidsByObject.Add(proc.MainInput.id, proc.MainInput);


                    inputs.Add(0, proc.MainInput.id);

                    if (!guidList.Contains(proc.MainInput.id))
                        guidList.Add(proc.MainInput.id);
                    else
                        throw new Exception("Guid already exists");

                    // The main input is rebuilt to mirror the main output: same resource and zero
                    // urban share. It also gets a new time series with one registered parameter
                    // for each key of the output's design amount, and each of these takes the
                    // output's current unit and values.
                    proc.MainInput.ResourceId = proc.MainOutput.ResourceId;
                    proc.MainInput.urbanShare = new Greet.UnitLib.LightValue("percentage",0);
                    proc.MainInput.DesignAmount = new ParameterTS();

                    foreach (var vr in proc.MainOutput.DesignAmount)
                    {
                        proc.MainInput.DesignAmount.Add(vr.Key, gProject3.Dataset.ParametersData.CreateRegisteredParameter(
                            proc.MainOutput.DesignAmount.CurrentValue.UnitGroupName,
                            proc.MainOutput.DesignAmount.CurrentValue.GreetValue,
                            proc.MainOutput.DesignAmount.CurrentValue.UserValue, "1"));
                    }

                    proc.MainInput.resourceId = proc.MainOutput.ResourceId;
                    // Setting the source to SelectedProcess lets the edge building below consider
                    // this input when it links inputs to the previous vertex by resource.
                    proc.MainInput.Source = SourceType.SelectedProcess;
                    proc.MainInput.RecognizedAsMainInput = true;
                }
                else if (v3 is StationaryProcess)
                {
                    var proc = v3 as StationaryProcess;

                    // Stationary outputs are numbered 0 for the main output and 1, 2 and so on for
                    // co-products, in CoProducts order. Process 7 with two co-products gives
                    // Guid(7,0,0,zeros), Guid(7,0,1,zeros) and Guid(7,0,2,zeros).
                    proc.MainOutput.id = new Guid(v3.Id, 0, 0, new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                    guidsByObject.Add(proc.MainOutput.id, proc.MainOutput);

                    outputs.Add(0, proc.MainOutput.id);
                    if (!guidList.Contains(proc.MainOutput.id))
                        guidList.Add(proc.MainOutput.id);
                    else
                        throw new Exception("Guid already exists");

                    short x = 1;
                    foreach (var item in proc.CoProducts)
                    {
                        item.id = new Guid(v3.Id, 0, x, new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                        guidsByObject.Add(item.id, item);
                        outputs.Add(x, item.id);
                        if (!guidList.Contains(item.id))
                            guidList.Add(item.id);
                        else
                            throw new Exception("Guid already exists");

                        x++;
                    }

                    // The input counter z starts at 0 with the other inputs and keeps counting
                    // through group shares and then group amount inputs, and matrix columns are
                    // read in this same order. Three other inputs and two shares give columns 0 to
                    // 2 and 3 to 4.
                    short z = 0;
                    foreach (Input input in proc.OtherInputs)
                    {
                        input.id = new Guid(v3.Id, 4369, z,
                            new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                        guidsByObject.Add(input.id, input);

                        inputs.Add(z, input.id);
                        if (!guidList.Contains(input.id))
                            guidList.Add(input.id);
                        else
                            throw new Exception("Guid already exists");

                        z++;
                    }


                    // A process without a group, or a group whose list is null, adds no further
                    // inputs.
                    if (proc.Group != null)
                    {
                        if (proc.Group.Shares != null)
                        {
                            foreach (Input input in proc.Group.Shares)
                            {
                                input.id = new Guid(v3.Id, 4369, z,
                                    new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                                guidsByObject.Add(input.id, input);

                                inputs.Add(z, input.id);
                                if (!guidList.Contains(input.id))
                                    guidList.Add(input.id);
                                else
                                    throw new Exception("Guid already exists");

                                z++;
                            }
                        }

                        if (proc.Group.Group_amount_inputs != null)
                        {
                            foreach (Input input in proc.Group.Group_amount_inputs)
                            {
                                input.id = new Guid(v3.Id, 4369, z,
                                    new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});
                                guidsByObject.Add(input.id, input);

                                inputs.Add(z, input.id);

                                if (!guidList.Contains(input.id))
                                    guidList.Add(input.id);
                                else
                                    throw new Exception("Guid already exists");

                                z++;
                            }
                        }
                    }
                }

                #region //Recreate the carbon trans matrix v2-->v3



                // Every version-3 process id must also exist among the version-2 processes,
                // otherwise this lookup throws KeyNotFoundException.
                var v2p = gProject2.Dataset.ProcessesData[v3.Id];
                // Rows are output Guids and columns are input Guids. Values come from the
                // version-2 matrix by integer index, and an index beyond its row or column count
                // gives 0. A 1x2 version-2 matrix with one output and three inputs gives the third
                // input the value 0.
                var carbonTransMatrix = new Dictionary<Guid, Dictionary<Guid, double>>();
                foreach (var o in outputs)
                {
                    carbonTransMatrix.Add(o.Value, new Dictionary<Guid, double>());
                    foreach (var i in inputs)
                    {
                        double val = 0;
                        if (v2p.CarbonTransMatrix.RowsCount > o.Key &&
                            v2p.CarbonTransMatrix.ColsCount > i.Key)
                        {
                            val = v2p.CarbonTransMatrix[o.Key, i.Key];
                        }
                        else
                            val = 0;


                        carbonTransMatrix[o.Value].Add(i.Value, val);
                    }
                }

                #endregion

                // A process with no inputs still gets one row per output, each an empty
                // dictionary.
                v3.CarbonTransMatrix = carbonTransMatrix;
            }


            // These sections are read after the Guid work; nothing above looks them up.
            gProject3.Dataset.ResourcesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("resources"));
            gProject3.Dataset.TechnologiesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("technologies"));
            gProject3.Dataset.VehiclesData.ReadDB(gProject3.Dataset, projectXmlV2.SelectSingleNode("vehicles"));

            //Set the version
            gProject3.Version = gProject2.Version;


            /////////////////////////
            // We need to add the matching pathway outputs to the processes, since BM2 doesnt have them, and we need this to build a pathway from inside GREET
            // 
            foreach (var v2Path in gProject2.Dataset.PathwaysData.Values)
            {
                // Pathways and their outputs are created in this first pass so that the graph pass
                // below can find another pathway's outputs for a feed vertex, whatever order the
                // pathways come in.
                var pathway = new Pathway(gProject3.Dataset.PathwaysData.Keys.ToArray());
                pathway.Name = v2Path.Name;
                pathway.Id = v2Path.Id;
                pathway.Notes = v2Path.Notes;
                pathway.PictureName = v2Path.PictureName;

                // The pathway's outputs are modelled on its last process reference; Last() throws
                // for a pathway with no process references.
                var lastV3Process = gProject3.Dataset.ProcessesData[v2Path.ProcessReferences.Last().ModelId];
                var pout = new PMOutput();
                // The main pathway output takes position 0. Co-product outputs take positions from
                // 1 and use a different trailing byte array, so the two kinds never share an id
                // within a pathway.
                pout.Id = new Guid(pathway.Id, 0, 0, new Byte[] {154,0,0,0,0,0,0,0});
                guidsByObject.Add(pout.Id, pout);
                
                pout.ResourceId = lastV3Process.MainOutput.ResourceId;
                pathway.OutputsData.Add(pout);

                short x = 1;
                foreach (CoProduct coprod in lastV3Process.CoProducts)
                {
                    // Only co-products treated with CreditProcessOutput get their own pathway
                    // output. A last process whose co-products have the methods credit, other and
                    // credit gets outputs at positions 1 and 2.
                    if (coprod.method == CoProductsElements.TreatmentMethod.CreditProcessOutput)
                    {
                        //we want an output for it
                        var pout2 = new PMOutput();
                        pout2.Id = new Guid(pathway.Id, 0, x, new Byte[] {255,192,0,0,0,0,0,0});
                        guidsByObject.Add(pout2.Id, pout2);

                        pout2.ResourceId = coprod.ResourceId;
                        pathway.OutputsData.Add(pout2);
                        x++;
                    }
                }

                gProject3.Dataset.PathwaysData.Add(pathway.Id, pathway);
            }

            //Now we build the graph for each pathway v2-->v3
            foreach (var v2Path in gProject2.Dataset.PathwaysData.Values)
            {
                // prevVertex holds the vertex created just before the current one, so each new
                // process can be linked to it. It starts out null, so the first vertex gets no
                // incoming edge.
                Vertex prevVertex = null;
                var pathway3 = gProject3.Dataset.PathwaysData[v2Path.Id];

                //Create the fake vertex for the product feed (the input of the pathway)
                if (v2Path.FeedForPathway != null)
                {
                    // The feed becomes a vertex built on the referenced mix or pathway id, with
                    // Type 2 for a mix and 1 for a pathway. Process vertices use Type 0, and the
                    // edge code below branches on these values.
                    Vertex feedVertex = new Vertex(v2Path.FeedForPathway.MixOrPathwayID);

                    if (v2Path.FeedForPathway.SourceType == DataStructureV2.Interfaces.Enumerators.SourceType.Mix)
                        feedVertex.Type = 2; //mix
                    else if (v2Path.FeedForPathway.SourceType == DataStructureV2.Interfaces.Enumerators.SourceType.Pathway)
                        feedVertex.Type = 1; //pathway
                    else
                        throw new Exception("Unhandled type of source for the feed of that pathway");

                    // Vertex ids combine the pathway id, the number of vertices already in the
                    // pathway and the vertex type. For pathway 9 with a mix feed, the feed gets
                    // second field 0 and type 2, and the first process gets second field 1 and
                    // type 0.
                    feedVertex.ID = new Guid(v2Path.Id, (short)pathway3.VerticesData.Count, (short)feedVertex.Type, new Byte[] {254, 237, 0, 0, 0, 0, 0, 0});
                    guidsByObject.Add(feedVertex.ID, feedVertex);
                    pathway3.VerticesData.Add(feedVertex.ID, feedVertex);
                    prevVertex = feedVertex;
                }

                foreach (var v2Ref in v2Path.ProcessReferences)
                {
                    Vertex vertex = new Vertex(v2Ref.ModelId);
                    vertex.Type = 0; //process

                    // Every process reference must name an existing version-3 process, otherwise
                    // this lookup throws.
                    var v3Process = gProject3.Dataset.ProcessesData[v2Ref.ModelId];

                    var newCreatedGuid = new Guid(v2Path.Id, (short)pathway3.VerticesData.Count, (short)vertex.Type, new Byte[] { 239,236,224,0,0,0,0,0 }); //nice guid
                    vertex.ID = newCreatedGuid;
                    guidsByObject.Add(vertex.ID, vertex);
                    pathway3.VerticesData.Add(vertex.ID, vertex);

                    // Edges are added only between consecutive vertices. Each input of the current
                    // process whose source is SelectedProcess and whose resource equals an output
                    // resource of the previous vertex gets its own edge, so several matching
                    // inputs give several edges.
                    if (prevVertex != null)
                    {
                        if (prevVertex.Type == 0)  //if we are preceded by process we might need to add inter process edges
                        {
                            var prevVertexProcess = gProject3.Dataset.ProcessesData[prevVertex.ModelID];
                            var prevVertexMainOutput = prevVertexProcess.MainOutput;
                            foreach (Input targetInput in v3Process.FlattenInputList)
                            {
                                if (targetInput.Source == SourceType.SelectedProcess)
                                {
                                    if (targetInput.ResourceId == prevVertexMainOutput.ResourceId)
                                    {
                                        //Add an inter process edge
                                        Edge edge = new Edge(prevVertex.ID, prevVertexMainOutput.id, newCreatedGuid,
                                            targetInput.id);
                                        pathway3.EdgesData.Add(edge);
                                    }
                                }
                            }
                        }
                        else if(prevVertex.Type == 1)
                        {
                            // A pathway predecessor offers all of its outputs, so one input can
                            // get edges from both the main output and co-product outputs when
                            // their resources match.
                            var prevVertexPathway = gProject3.Dataset.PathwaysData[prevVertex.ModelID];

                            foreach (var prevOutput in prevVertexPathway.OutputsData)
                            {
                                foreach (Input targetInput in v3Process.FlattenInputList)
                                {
                                    if (targetInput.Source == SourceType.SelectedProcess)
                                    {
                                        if (targetInput.ResourceId == prevOutput.ResourceId)
                                        {
                                            //Add an inter process edge
                                            Edge edge = new Edge(prevVertex.ID, prevOutput.Id, newCreatedGuid,
                                                targetInput.Id);
                                            pathway3.EdgesData.Add(edge);
                                        }
                                    }
                                }
                            }
                        }
                        else if(prevVertex.Type == 2)
                        {
                            // A mix predecessor offers only the single output given to it in the
                            // mix Guid loop above.
                            var prevVertexMix = gProject3.Dataset.MixesData[prevVertex.ModelID];
                            foreach (Input targetInput in v3Process.FlattenInputList)
                            {
                                if (targetInput.Source == SourceType.SelectedProcess)
                                {
                                    if (targetInput.ResourceId == prevVertexMix.output.ResourceId)
                                    {
                                        //Add an inter process edge
                                        Edge edge = new Edge(prevVertex.ID, prevVertexMix.output.Id, newCreatedGuid,
                                            targetInput.Id);
                                        pathway3.EdgesData.Add(edge);
                                    }
                                }
                            }
                        }
                        
                    }
                    

                    prevVertex = vertex;
                }



                //Once we have all the IO's of the v3 graph we can map all the relationships between IO's, on top of the intermediate relations
                //that we got from the graph itself
                if (prevVertex != null)
                {
                    // Closing edges are added only when the last vertex is a process; a pathway
                    // whose only vertex is its feed gets no main output here.
                    if (prevVertex.Type == 0)
                    {
                        var lastProcess = gProject3.Dataset.ProcessesData[prevVertex.ModelID];

                        var coveredOutputGuids = new List<Guid>(); //This guid list makes sure that every output in the pathway is used maximum 1 time (first come frist served)

                        //Add the main product linking which really all we have in v2
                        foreach (var output in pathway3.OutputsData)
                        {
                            // The first pathway output with the same resource as the last
                            // process's main output becomes the pathway's main output. The edge's
                            // target vertex and target slot both name that output id, and the
                            // search stops at the first match.
                            if (output.ResourceId == lastProcess.MainOutput.ResourceId)
                            {
                                var edge = new Edge(prevVertex.ID, lastProcess.MainOutput.id, output.Id, output.Id);
                                pathway3.EdgesData.Add(edge);

                                coveredOutputGuids.Add(output.Id);

                                pathway3.MainOutput = output.Id;
                                output.Notes = "Main output of the pathway";
                                break;
                            }
                        }

                        //Add all the coproducts with method=1 that were the ones used to create the additional product outputs in guids
                        foreach (var item in lastProcess.CoProducts)
                        {
                            // Each crediting co-product claims the first output of its resource
                            // that is not yet covered, so two co-products of the same resource
                            // take two distinct outputs in order. If no free output remains, the
                            // conversion throws.
                            if (item.method == CoProductsElements.TreatmentMethod.CreditProcessOutput)
                            {
                                bool bFound = false;
                                //Add an inter process edge
                                foreach (var output in pathway3.OutputsData)
                                {
                                    if (output.ResourceId == item.ResourceId && !coveredOutputGuids.Contains(output.Id))
                                    {
                                        var edge = new Edge(prevVertex.ID, item.id, output.Id, output.Id);
                                        pathway3.EdgesData.Add(edge);
                                        bFound = true;

                                        coveredOutputGuids.Add(output.Id);


                                        output.Notes = "Coproduct for the last process in the pathway";
                                        break;
                                    }
                                }
                                if (!bFound)
                                {
                                    throw new Exception("Missing pathway output for last process co-product");
                                }
                            }
                        }
                    }
                }
                
            }

/////////////////////////
// Finally we have to re-assign the guids of selected pathways inside mixes to be the guid reference to the outputs of the corresponding privously created additional pathway
            foreach (var mix in gProject3.Dataset.MixesData.Values)
            {
                // Mix entries that reference a pathway now point at that pathway's main output
                // Guid, and the pathway id must exist among the version-3 pathways. A pathway
                // whose last vertex is not a process was never given a MainOutput above.
                foreach (var item in mix.FuelProductionEntities)
                {
                    if (item is PathwayProductionEntity)
                    {
                        //The fuel references a pathway
                        var pathway = gProject3.Dataset.PathwaysData[item.MixOrPathwayId];
                        (item as PathwayProductionEntity).OutputReference = pathway.MainOutput;
                    }
                }
            }


            #region Fix v3 to v4


            // The loss of every allocated output and of every transport step passes through
            // FixLoss, which sets a unit group matching the loss dependency.
            foreach (AProcess proc in gProject3.Dataset.ProcessesData.Values)
            {
                //Fix Losses in the outputs
                foreach (var output in proc.FlattenAllocatedOutputList)
                {
                    if(output is AOutput)
                        FixLoss((output as AOutput).Loss);
                }

                //Fix Losses in the steps
                if (proc is TransportationProcess)
                {
                    foreach (var step in (proc as TransportationProcess).Steps)
                    {
                        FixLoss(step.Loss);
                    }
                }
            }




            #endregion
            // Saving happens only after all Guid, graph and loss changes, so an exception anywhere
            // above leaves documentOut unwritten.
            gProject3.SaveProjectAs(documentOut, false, false);


        }

        /// <summary>
        /// A null loss is ignored. A loss that always applies gets the percentage unit group.
        /// Distance- and time-dependent losses take the quantity name that LightValue reports for a
        /// percent-per-meter or percent-per-second unit. Any other dependency leaves the rate
        /// unchanged.
        /// </summary>
        private static void FixLoss(nLoss loss)
        {
            if (loss != null)
            {
                if (loss.Dependency == Greet.DataStructureV3.Interfaces.Enumerators.LossDependency.Always)
                {
                    loss.Rate.UnitGroupName = "percentage";
                }
                else if (loss.Dependency == Greet.DataStructureV3.Interfaces.Enumerators.LossDependency.Distance)
                {
                    Greet.UnitLib.LightValue lv = new Greet.UnitLib.LightValue("percent/meters", 0);
                    loss.Rate.UnitGroupName = lv.QuantityName;
                }
                else if (loss.Dependency == Greet.DataStructureV3.Interfaces.Enumerators.LossDependency.Time)
                {
                    Greet.UnitLib.LightValue lv = new Greet.UnitLib.LightValue("percent/seconds", 0);
                    loss.Rate.UnitGroupName = lv.QuantityName;
                }
            }
        }

        /// <summary>
        /// Reads a .greet file of version 3, and saves it as a .greet file of version 4
        /// </summary>
        /// <param name="filenameIn"></param>
        /// <param name="filenameOut"></param>
        static void V3_V4(string filenameIn, string filenameOut)
        {
            // The first load only tests whether the file parses as plain XML; on success
            // UpdateV3ToV4 works from the input path. Any exception, including one raised inside
            // UpdateV3ToV4 itself, sends control to the decompression path below.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(filenameIn);
                UpdateV3ToV4(filenameIn, filenameOut);
            }
            catch
            {
                using FileStream ms = new FileStream(filenameIn, FileMode.Open);
                // The file is decompressed into memory, parsed and saved to a temporary file,
                // because UpdateV3ToV4 reads its input line by line from a path. The temporary
                // name is a new Guid plus a suffix, resolved against the current working
                // directory. It is deleted only when the update returns normally.
                MemoryStream ms2 = new MemoryStream();
                CompDecomp.Decompress(ms, ms2);
                ms2.Position = 0;
                ms.Close();

                doc.Load(ms2);
                ms2.Close();

                string tempFilename = Guid.NewGuid().ToString() + "-temp.greet";
                doc.Save(tempFilename);

                UpdateV3ToV4(tempFilename, filenameOut);
                System.IO.File.Delete(tempFilename);
            }
        }

        /// <summary>
        /// Works in two phases. First it copies the file line by line and rewrites every quoted
        /// nine-field value, replacing the unit group with a unit expression placed after each of
        /// the two numbers. Then it reloads the written file as XML and rebuilds the vehicles from
        /// their legacy structure into engine and motor power plants. Last, it turns several value
        /// attributes into time series child nodes and saves over filenameOut.
        /// </summary>
        public static bool UpdateV3ToV4(string filenameIn, string filenameOut)
        {
            bool bConverted = false;

            var updated = new List<string>();
            // Matches a quoted value of nine semicolon separated fields; group 1 is the whole
            // value, groups 2 and 3 the two numbers, group 4 True or False, group 5 the unit
            // group, and groups 8 to 10 the three trailing fields.
            string valPattern = "=\"(([^\";]*?)(?=;);([^\";]*?)(?=;);(True|False)(?=;);([^;]*)(?=;);([^;]*)(?=;);(.*?)(?=;);(.*?)(?=;);(.*?)(?=;);(.*?))\"";
            Regex valPatternRegex = new Regex(valPattern);

            Match match;

            string unitStr;

            foreach (string line in File.ReadLines(filenameIn))
            {
                string updatedLine = line;
                string decodedLine = HttpUtility.HtmlDecode(line);
                // The regex searches decodedLine, the HTML-decoded text. Each match is replaced
                // there so the next search moves on: the rewritten value has the second number,
                // not True or False, in its third field. updatedLine, the raw text, receives the
                // same replacement in encoded form.
                while ((match = valPatternRegex.Match(decodedLine)).Success)
                {
                    string group = match.Groups[5].Value;
                    // From here on, corn_mass values are handled as the mass unit group.
                    if (match.Groups[5].Value == "corn_mass")
                        group = "mass";

                    string trailingField1 = match.Groups[8].Value,
                           trailingField2 = match.Groups[9].Value,
                           trailingField3 = match.Groups[10].Value;



                    // When the last trailing field parses as a date, the three trailing fields are
                    // rotated: groups 9 and 10 move to the first and second places and group 8
                    // moves last. Trailing fields A;B;D, with D a date, come out as B;D;A.
                    if (DateTime.TryParse(trailingField3, out _))
                    {

                        
                        if (match.Groups.Count >= 9)
                            trailingField1 = match.Groups[9].Value;
                        if (match.Groups.Count >= 10)
                            trailingField2 = match.Groups[10].Value;

                        if (match.Groups.Count >= 8)
                            trailingField3 = match.Groups[8].Value;
                    }

                    //Handle new Quantity names here

                    if (Greet.UnitLib.Units.QuantityList.ContainsKey(group))
                    {
                        // Groups known to the older unit library take their unit from the
                        // preferred display unit. The first slash-separated part becomes the
                        // numerator, and the other parts become a parenthesized, space-separated
                        // denominator; each part is mapped through NewUnitFormula. Parts a/b/c
                        // give f(a)/(f(b) f(c)). With fewer than three parts, parentheses and
                        // spaces are stripped: a/b gives f(a)/f(b), and a bare a gives f(a)/
                        // before the trailing slash is trimmed.
                        var prefUnit = Greet.UnitLib.Units.QuantityList[group];
                        string unit = prefUnit.DisplayUnitStr;

                        string[] parts = unit.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                        string newUnit = UnitLib3.ConversionFromOLDUnitLib.NewUnitFormula(parts[0]) + "/(";
                        for (int i = 1; i < parts.Length; i++)
                        {
                            newUnit += UnitLib3.ConversionFromOLDUnitLib.NewUnitFormula(parts[i]) + " ";
                        }
                        newUnit = newUnit.TrimEnd(' ') + ")";

                        if (parts.Length<3)
                        {
                            newUnit = newUnit.Replace("(", "").Replace(")", "").Replace(" ", "");
                        }

                        unitStr = newUnit.TrimEnd('/');
                    }
                    else
                    {
                        // Other groups are mapped to a new quantity name, and that quantity's
                        // preferred unit expression is used.
                        string newQuantityName = UnitLib3.ConversionFromOLDUnitLib.NewQuantityFromGroup(group);
                        var quantity = UnitLib3.Units.QuantityList[newQuantityName];
                        unitStr = quantity.Units[quantity.PreferedUnitIdx].Expression;
                    }

                    // Percentage and date groups override whatever the lookups produced, with %
                    // and an empty unit respectively.
                    if (group == "percentage")
                    {
                        unitStr = "%";
                    }
                    if(group == "date")
                    {
                        unitStr = "";
                    }



                    // The rewritten value has ten fields: the first number and its unit, the
                    // second number and the same unit, the True/False flag, the sixth and seventh
                    // groups, and then the three trailing fields in their possibly rotated order.
                    // Group 5, the old unit group, is dropped.
                    string valueStr = match.Groups[2].Value + ";"+
                                       unitStr + ";" +
                                      match.Groups[3].Value + ";" +
                                       unitStr + ";" +
                                      match.Groups[4].Value + ";" +
                                      match.Groups[6].Value + ";" +
                                      match.Groups[7].Value + ";" +
                                        trailingField1 + ";" +
                                        trailingField2 + ";" +
                                        trailingField3;
                    // The raw line still holds the value as the XML writer produced it, so both
                    // values are encoded the same way before replacing. That means HTML entities,
                    // carriage returns and line feeds as numeric references, and apostrophes left
                    // literal as they appear inside double-quoted attributes.
                    string oldValueStr = HttpUtility.HtmlEncode(match.Groups[1].Value).Replace("\r", "&#xD;").Replace("\n", "&#xA;").Replace("&#39;", "'");
                    string newValueStr = HttpUtility.HtmlEncode(valueStr).Replace("\r", "&#xD;").Replace("\n", "&#xA;").Replace("&#39;", "'");
                    decodedLine = decodedLine.Replace(match.Groups[1].Value, valueStr);
                    updatedLine = updatedLine.Replace(oldValueStr, newValueStr);
                }
                // Lines without a match are kept as they were.
                updated.Add(updatedLine);
                

            }
            

            // This is only an intermediate file; the XML phase below reloads it and saves over the
            // same path at the end.
            File.WriteAllLines(filenameOut, updated);

            //Reload the updated file to convert the vehicles and the values still stored as attributes
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(filenameOut);

            // A fresh V4 data set is filled section by section from the intermediate file.
            // Vehicles are not read into it here, because they still use the version-3 layout;
            // only the technology lag parameter is taken from their section.
            V4.GData data = new V4.GData();
            XmlNode dataNode = document.SelectSingleNode("greet/data");
            data.InputsData.ReadDB(data, dataNode.SelectSingleNode("inputs"));
            data.GasesData.ReadDB(data, dataNode.SelectSingleNode("gases"));
            data.ResourcesData.ReadDB(data, dataNode.SelectSingleNode("resources"));
            data.LocationsData.ReadDB(data, dataNode.SelectSingleNode("locations"));
            data.ModesData.ReadDB(data, dataNode.SelectSingleNode("modes"));
            data.TechnologiesData.ReadDB(data, dataNode.SelectSingleNode("technologies"));
            data.ProcessesData.ReadDB(data, dataNode.SelectSingleNode("processes"));
            data.PathwaysData.ReadDB(data, dataNode.SelectSingleNode("pathways"));
            data.VehiclesData.vehicleTechnologyLag = data.ParametersData.CreateRegisteredParameter(dataNode.SelectSingleNode("vehicles").SelectSingleNode("vehicle_technology_lag").Attributes["value"], "veh_techlag");
            // The BasicParameters instance is created against data but not stored.
            new V4.BasicParameters(data, document.SelectSingleNode("greet/basic_parameters"));

            //Read the vehicles in their legacy structure
            var oldVehicles = new V4Legacy.V3OLDVehicles();
            // The legacy reader parses the vehicles in their version-3 layout, and these objects
            // feed the conversion loop below.
            oldVehicles.ReadDB(data, document.SelectSingleNode("greet/data/vehicles"));

            // One shared id is passed to every parameter's buffer update. A parameter whose update
            // throws is skipped, and the rest still run.
            Guid bufferUpdateId = Guid.NewGuid();
            foreach (var parameter in data.ParametersData.Values)
            {
                try
                {   parameter.UpdateBuffers(data, bufferUpdateId);   }
                catch
                {   }
            }

            data.MixesData.ReadDB(data, dataNode.SelectSingleNode("mixes"));

            //Convert each legacy vehicle into the new vehicle structure
            foreach (var oldVehicle in oldVehicles.Values)
            {
                // Each legacy vehicle becomes one V4 vehicle with the same id and descriptive
                // fields. Its urban share is re-registered by writing the old value to a temporary
                // attribute and reading it back, and it then gets the old parameter's id.
                var vehicle = new V4Entities.Vehicle();
                vehicle.Id = oldVehicle.Id;
                vehicle.Name = oldVehicle.Name;
                vehicle.PictureName = oldVehicle.PictureName;
                vehicle.UrbanShare = data.ParametersData.CreateRegisteredParameter(oldVehicle.UrbanShareDV.ToXmlAttribute(new XmlDocument(), "temp"), "1");
                vehicle.UrbanShare.Id = oldVehicle.UrbanShareDV.Id;
                vehicle.Notes = oldVehicle.Notes;
                vehicle.ModifiedOn = oldVehicle.ModifiedOn;
                vehicle.ModifiedBy = oldVehicle.ModifiedBy;

                // modeIndex is incremented before use, so the first mode is 1. The mode id and the
                // engine plant id share the vehicle id and the mode index and differ only in their
                // trailing bytes; the motor plant uses a third byte array.
                short modeIndex = 0;
                foreach (var oldMode in oldVehicle.Modes.Values)
                {
                    modeIndex++;
                    var mode = new V4Entities.VehicleOperationalMode(data);
                    mode.Name = oldMode.Name;
                    // Mode names are compared case-insensitively only here, to pick a picture. The
                    // distance share code further down compares them exactly with cd and cs.
                    if (oldMode.Name.ToLower() == "cd")
                        mode.PictureName = "Electricity.png";
                    else if (oldMode.Name.ToLower() == "cs" || oldMode.Name.ToLower() == "regular")
                        mode.PictureName = "ReciprocatingEngine.png";
                    else
                        mode.PictureName = "empty.png";
                    mode.UniqueId = new Guid(oldVehicle.Id, 0, modeIndex, new Byte[] {0, 0, 0, 0, 0, 0, 1, 0});
                    mode.Notes = oldMode.Notes;
                    vehicle.Modes.Add(mode);

                    var enginePlant = new V4Entities.VehicleModePowerPlant(-1, default(Guid), default(Guid));
                    enginePlant.Name = "Internal Combustio Engine";
                    enginePlant.UniqueID = new Guid(oldVehicle.Id, 0, modeIndex, new Byte[] {0, 0, 0, 0, 0, 0, 0, 0});

                    //Share of each fuel weighted by its energy content
                    var weightedTotal = new UnitLib3.LightValue(0, 123009u);
                    // weightedTotal adds up each fuel's share times its energy factor, which is
                    // the LHV divided by the resource's converted value; a fuel without an LHV
                    // counts with factor 1. A fuel's later fraction is its share times its factor
                    // over this total: shares 0.5 and 0.5 with factors 2 and 1 give a total of 1.5
                    // and fractions 2/3 and 1/3. fuelShares, fuelFactors, FuelUsed,
                    // FuelConsumptions and ChargingEfficencies are appended together, so index i
                    // means the same fuel in all five.
                    var fuelShares = new List<double>();
                    var fuelFactors = new List<UnitLib3.LightValue>();
                    foreach (var fuel in oldMode.FuelsUsed)
                    {
                        var fuelRef = fuel.Key;
                        double share = fuel.Value;
                        var resource = data.ResourcesData[fuelRef.ResourceId];
                        if (resource.HeatingValueLhv != null)
                        {
                            UnitLib3.LightValue lhv = resource.HeatingValueLhv.ToLightValue();
                            UnitLib3.LightValue converted = resource.ConvertTo(192u, new UnitLib3.LightValue(1, UnitLib3.DimensionUtils.Flip(UnitLib3.DimensionUtils.Minus(lhv.Dim, 123009u))));
                            var fuelFactor = new UnitLib3.LightValue(lhv.Value / converted.Value, UnitLib3.DimensionUtils.Minus(123009u, 192u));
                            fuelFactors.Add(fuelFactor);
                            weightedTotal += new UnitLib3.LightValue(share * fuelFactor.Value, 123009u);
                        }
                        else
                        {
                            weightedTotal += new UnitLib3.LightValue(share, 123009u);
                            fuelFactors.Add(new UnitLib3.LightValue(1, UnitLib3.DimensionUtils.Minus(123009u, 192u)));
                        }
                        fuelShares.Add(share);
                        enginePlant.FuelUsed.Add(fuelRef);
                        enginePlant.FuelConsumptions.Add(new V4Entities.ParameterTS());
                        // Each engine fuel gets a 100% charging efficiency marked to use its
                        // original value.
                        var chargingEfficiency = new V4Entities.ParameterTS(data, "%", 100, 0, "");
                        chargingEfficiency[0].UseOriginal = true;
                        enginePlant.ChargingEfficencies.Add(chargingEfficiency);
                    }

                    // BaseVehicle is set only when the fuel economy comes from another vehicle.
                    if (oldVehicle.Id != oldVehicle.BaseMpgVehicleId)
                        enginePlant.BaseVehicle = oldVehicle.BaseMpgVehicleId;

                    // A mode with fuel economy values is converted as a combustion mode with only
                    // the engine plant. A mode without them is cast to the legacy charge-depleting
                    // type; a mode of any other type gives null from the cast and fails when its
                    // electricity is read.
                    if (oldMode.Mpg != null)
                    {
                        //Fuel economy given, convert it into fuel consumptions
                        foreach (var mpg in oldMode.Mpg)
                        {
                            int year = mpg.Key;
                            V4Entities.Parameter mpgValue = mpg.Value;
                            // Both consumptions start at zero, so a side whose fuel economy is
                            // zero keeps a zero consumption for that year.
                            UnitLib3.LightValue greetConsumption = new UnitLib3.LightValue(0, UnitLib3.DimensionUtils.Minus(123009u, 64u));
                            UnitLib3.LightValue userConsumption = new UnitLib3.LightValue(0, UnitLib3.DimensionUtils.Minus(123009u, 64u));
                            // The resource named by _mpggeRef gives a reference factor built like
                            // the per-fuel ones. It must have an LHV, because there is no fallback
                            // to a factor of 1 here. The year's consumption is the reciprocal fuel
                            // economy times this factor.
                            UnitLib3.LightValue refLhv = data.ResourcesData[oldMode._mpggeRef].HeatingValueLhv.ToLightValue();
                            UnitLib3.LightValue refConverted = data.ResourcesData[oldMode._mpggeRef].ConvertTo(192u, new UnitLib3.LightValue(1, UnitLib3.DimensionUtils.Flip(UnitLib3.DimensionUtils.Minus(refLhv.Dim, 123009u))));
                            var refFactor = new UnitLib3.LightValue(refLhv.Value / refConverted.Value, UnitLib3.DimensionUtils.Minus(123009u, 192u));

                            // When both the greet and user values are non-zero, the user branch
                            // runs last and UseOriginal ends up false.
                            if (oldVehicle.BaseMpgVehicleId == oldVehicle.Id)
                            {
                                if (Math.Abs(mpgValue.GreetValue) > double.Epsilon)
                                {
                                    mpgValue.UseOriginal = true;
                                    greetConsumption = 1d / mpgValue * refFactor;
                                }
                                if (Math.Abs(mpgValue.UserValue) > double.Epsilon)
                                {
                                    mpgValue.UseOriginal = false;
                                    userConsumption = 1d / mpgValue * refFactor;
                                }
                            }
                            else
                            {
                                //Fuel economy is relative to the one of the base vehicle
                                var baseMode = oldVehicles[oldVehicle.BaseMpgVehicleId].Modes["regular"];
                                // A derived vehicle needs a fuel economy for the same year in the
                                // regular mode of its base vehicle, and its own value acts as a
                                // ratio: base 30 and ratio 1.2 give 36, so the consumption is
                                // refFactor divided by 36. This also changes UseOriginal on the
                                // base vehicle's parameter.
                                V4Entities.Parameter baseMpg = baseMode.Mpg[year];
                                if (Math.Abs(baseMpg.GreetValue) > double.Epsilon)
                                {
                                    baseMpg.UseOriginal = true;
                                    greetConsumption = 1d / (baseMpg * mpgValue.ValueInDefaultUnit) * refFactor;
                                }
                                if (Math.Abs(baseMpg.UserValue) > double.Epsilon)
                                {
                                    baseMpg.UseOriginal = false;
                                    userConsumption = 1d / (baseMpg * mpgValue.ValueInDefaultUnit) * refFactor;
                                }
                            }

                            for (int i = 0; i < fuelShares.Count; i++)
                            {
                                // Each fuel receives its weighted fraction of the year's
                                // consumption as a parameter registered in J/m. If the year is
                                // already present, the values are added to the existing ones
                                // instead.
                                double fraction = fuelShares[i] * fuelFactors[i].Value / weightedTotal.Value;
                                if (!enginePlant.FuelConsumptions[i].ContainsKey(year))
                                {
                                    V4Entities.Parameter consumption = data.ParametersData.CreateRegisteredParameter("J/m", (greetConsumption * fraction).Value, (userConsumption * fraction).Value, "1");
                                    enginePlant.FuelConsumptions[i].Add(year, consumption);
                                }
                                else
                                {
                                    enginePlant.FuelConsumptions[i][year].GreetValue += (greetConsumption * fraction).Value;
                                    enginePlant.FuelConsumptions[i][year].UserValue += (userConsumption * fraction).Value;
                                }
                            }
                        }
                        mode.Plants.Add(enginePlant);
                    }
                    else
                    {
                        //Charge depleting mode, needs an electric motor in addition of the engine
                        var motorPlant = new V4Entities.VehicleModePowerPlant(-1, default(Guid), default(Guid));
                        // The charge-depleting branch adds an electric motor plant next to the
                        // engine plant, with electricity as its single fuel at index 0.
                        motorPlant.Name = "Electric Motor";
                        motorPlant.UniqueID = new Guid(oldVehicle.Id, 0, modeIndex, new Byte[] {0, 0, 0, 0, 0, 0, 0, 1});
                        var cdMode = oldMode as V4Legacy.V3OLDCDMode;
                        V4Legacy.V3OLDVehicleFuel electricity = cdMode.ElectricityUsed;
                        double greetEfficiency = 1;
                        double userEfficiency = 0;
                        bool useOriginal = true;
                        // Without a charger efficiency on the vehicle, the motor's efficiency has
                        // a greet value of 1 and a user value of 0, with the original value in
                        // use.
                        if (oldVehicle.ChargerEfficiency != null)
                        {
                            greetEfficiency = oldVehicle.ChargerEfficiency.GreetValue;
                            userEfficiency = oldVehicle.ChargerEfficiency.UserValue;
                            useOriginal = oldVehicle.ChargerEfficiency.UseOriginal;
                        }
                        motorPlant.FuelUsed.Add(electricity.InputResourceRef);
                        motorPlant.FuelConsumptions.Add(new V4Entities.ParameterTS());
                        var chargerEfficiency = new V4Entities.ParameterTS(data, "%", greetEfficiency, userEfficiency, "");
                        chargerEfficiency[0].UseOriginal = useOriginal;
                        motorPlant.ChargingEfficencies.Add(chargerEfficiency);

                        foreach (var consumptions in cdMode.Consumptions)
                        {
                            int year = consumptions.Key;
                            V4Legacy.V3OLDConsumptions tables = consumptions.Value;
                            V4Legacy.V3OLDConsumption fuelTable = tables.tables["fuel_consumption"];
                            V4Legacy.V3OLDConsumption electricityTable = tables.tables["electricity_consumption"];
                            V4Legacy.V3OLDConsumption rangeTable = tables.tables["electric_range"];
                            double mile = 1609.344;
                            // Each table is keyed by distance, and the entry whose key in default
                            // units lies closest to referenceDistance (30 × 1609.344 = 48280.32)
                            // is used. Keys of 20, 30 and 40 miles pick the 30-mile entry. On an
                            // exact tie the earlier entry wins because the comparison is strict,
                            // and an empty table leaves the result null. The tables must contain
                            // all three names read above.
                            double referenceDistance = mile * 30;

                            //Fuel consumption for the distance closest to the reference one
                            double closestDistance = double.MaxValue;
                            V4Entities.Parameter fuelConsumption = null;
                            foreach (var entry in fuelTable)
                            {
                                if (Math.Abs(entry.Key.ValueInDefaultUnit - referenceDistance) < Math.Abs(closestDistance - referenceDistance))
                                {
                                    closestDistance = entry.Key.ValueInDefaultUnit;
                                    fuelConsumption = entry.Value;
                                }
                            }
                            // For a year not yet present, the table's Parameter object itself is
                            // stored for each fuel, unscaled. For a year already present, its
                            // values scaled by the fuel's fraction are added.
                            for (int i = 0; i < fuelShares.Count; i++)
                            {
                                double fraction = fuelShares[i] * fuelFactors[i].Value / weightedTotal.Value;
                                if (!enginePlant.FuelConsumptions[i].ContainsKey(year))
                                {
                                    enginePlant.FuelConsumptions[i].Add(year, fuelConsumption);
                                }
                                else
                                {
                                    enginePlant.FuelConsumptions[i][year].GreetValue += fuelConsumption.GreetValue * fraction;
                                    enginePlant.FuelConsumptions[i][year].UserValue += fuelConsumption.UserValue * fraction;
                                }
                            }

                            //Electricity consumption for the distance closest to the reference one
                            closestDistance = double.MaxValue;
                            V4Entities.Parameter electricityConsumption = null;
                            foreach (var entry in electricityTable)
                            {
                                if (Math.Abs(entry.Key.ValueInDefaultUnit - referenceDistance) < Math.Abs(closestDistance - referenceDistance))
                                {
                                    closestDistance = entry.Key.ValueInDefaultUnit;
                                    electricityConsumption = entry.Value;
                                }
                            }
                            // All electricity goes to the motor's single fuel slot. As for fuel, a
                            // new year stores the Parameter itself and an existing year adds its
                            // values.
                            if (!motorPlant.FuelConsumptions[0].ContainsKey(year))
                            {
                                motorPlant.FuelConsumptions[0].Add(year, electricityConsumption);
                            }
                            else
                            {
                                motorPlant.FuelConsumptions[0][year].GreetValue += electricityConsumption.GreetValue;
                                motorPlant.FuelConsumptions[0][year].UserValue += electricityConsumption.UserValue;
                            }

                            //Electric range for the distance closest to the reference one
                            closestDistance = double.MaxValue;
                            V4Entities.Parameter electricRange = null;
                            foreach (var entry in rangeTable)
                            {
                                if (Math.Abs(entry.Key.ValueInDefaultUnit - referenceDistance) < Math.Abs(closestDistance - referenceDistance))
                                {
                                    closestDistance = entry.Key.ValueInDefaultUnit;
                                    electricRange = entry.Value;
                                }
                            }
                            // ElectricRange is recreated for every year, so after the loop it
                            // holds only the range from the last year visited, under key 0.
                            vehicle.ElectricRange = new V4Entities.ParameterTS();
                            vehicle.ElectricRange.Add(0, electricRange);
                        }
                        // Both plants go into the mode, engine first.
                        mode.Plants.Add(enginePlant);
                        mode.Plants.Add(motorPlant);
                    }

                    // Emission factors are stored per gas and per year. Gases whose Memberships
                    // contain 5 go to the vehicle's non-combustion factors, and all others go to
                    // the engine plant. A derived vehicle takes the base vehicle's regular-mode
                    // factor for the same year and gas, copies its metadata and multiplies both
                    // values by this vehicle's value in default units: base 0.05 and ratio 0.8
                    // give 0.04.
                    if (oldMode.Technologies != null)
                    {
                        foreach (var technology in oldMode.Technologies)
                        {
                            int year = technology.Key;
                            foreach (var emission in technology.Value.EmissionsFactors)
                            {
                                if (!data.GasesData[emission.Key].Memberships.Contains(5))
                                {
                                    if (!enginePlant.EmissionFactors.ContainsKey(emission.Key))
                                        enginePlant.EmissionFactors.Add(emission.Key, new V4Entities.ParameterTS());

                                    if (oldVehicle.BaseEmissionVehicleId == oldVehicle.Id)
                                        enginePlant.EmissionFactors[emission.Key].Add(year, emission.Value.EmParameter);
                                    else
                                    {
                                        //Emission factor is relative to the one of the base vehicle
                                        var baseMode = oldVehicles[oldVehicle.BaseEmissionVehicleId].Modes["regular"];
                                        V4Entities.Parameter baseEmission = baseMode.Technologies[year].EmissionsFactors[emission.Key].EmParameter;
                                        V4Entities.Parameter factor = data.ParametersData.CreateRegisteredParameter(baseEmission.ValuePreferedUnitExpression, baseEmission.GreetValue, baseEmission.UserValue, "1");
                                        factor.UseOriginal = baseEmission.UseOriginal;
                                        factor.Notes = baseEmission.Notes;
                                        factor.ModifiedBy = baseEmission.ModifiedBy;
                                        factor.ModifiedOn = baseEmission.ModifiedOn;
                                        factor.GreetValue *= emission.Value.EmParameter.ValueInDefaultUnit;
                                        factor.UserValue *= emission.Value.EmParameter.ValueInDefaultUnit;
                                        enginePlant.EmissionFactors[emission.Key].Add(year, factor);
                                    }
                                }
                                else
                                {
                                    if (!vehicle.NonCombustionEmissionsFactors.ContainsKey(emission.Key))
                                        vehicle.NonCombustionEmissionsFactors.Add(emission.Key, new V4Entities.ParameterTS());

                                    // Non-combustion factors keep the first value per gas and
                                    // year, since another mode of the same vehicle can supply the
                                    // same key.
                                    if (oldVehicle.BaseEmissionVehicleId == oldVehicle.Id)
                                    {
                                        if (!vehicle.NonCombustionEmissionsFactors[emission.Key].ContainsKey(year))
                                            vehicle.NonCombustionEmissionsFactors[emission.Key].Add(year, emission.Value.EmParameter);
                                    }
                                    else
                                    {
                                        var baseMode = oldVehicles[oldVehicle.BaseEmissionVehicleId].Modes["regular"];
                                        V4Entities.Parameter baseEmission = baseMode.Technologies[year].EmissionsFactors[emission.Key].EmParameter;
                                        V4Entities.Parameter factor = data.ParametersData.CreateRegisteredParameter(baseEmission.ValuePreferedUnitExpression, baseEmission.GreetValue, baseEmission.UserValue, "1");
                                        factor.UseOriginal = baseEmission.UseOriginal;
                                        factor.Notes = baseEmission.Notes;
                                        factor.ModifiedBy = baseEmission.ModifiedBy;
                                        factor.ModifiedOn = baseEmission.ModifiedOn;
                                        factor.GreetValue *= emission.Value.EmParameter.ValueInDefaultUnit;
                                        factor.UserValue *= emission.Value.EmParameter.ValueInDefaultUnit;
                                        if (!vehicle.NonCombustionEmissionsFactors[emission.Key].ContainsKey(year))
                                            vehicle.NonCombustionEmissionsFactors[emission.Key].Add(year, factor);
                                    }
                                }
                            }
                        }
                    }
                }

                // When a vehicle has an electric range, each mode gets one distance share per
                // range entry. The cd mode gets the polynomial utility factor of the range, cs
                // gets its complement and any other mode gets 0, all stored as percentages. A
                // utility factor of 0.6 gives cd 60% and cs 40%.
                if (vehicle.ElectricRange != null)
                {
                    //Distance share of each mode calculated from the electric range
                    foreach (var vehicleMode in vehicle.Modes)
                    {
                        vehicleMode.VMTShare = new V4Entities.ParameterTS();
                        foreach (var range in vehicle.ElectricRange)
                        {
                            var coefficients = new List<double>() { -6.96978843422859e-16,
                                                                     1.65284737135131e-05,
                                                                    -1.40927287867994e-10,
                                                                     6.30970555062589e-16,
                                                                    -1.1523487979047e-21 };
                            double utilityFactor = V4.MathExtensions.PloyVal(coefficients, range.Value.ValueInDefaultUnit);
                            double share = 0;
                            if (vehicleMode.Name == "cd")
                                share = utilityFactor;
                            else if (vehicleMode.Name == "cs")
                                share = 1 - utilityFactor;
                            V4Entities.Parameter shareParameter = data.ParametersData.CreateRegisteredParameter("%", share * 100, 0, "1");
                            vehicleMode.VMTShare.Add(range.Key, shareParameter);
                        }
                    }
                }
                else
                {
                    // A vehicle without an electric range puts 100% of its distance on its first
                    // mode, so each vehicle must have at least one mode.
                    var firstMode = vehicle.Modes[0];
                    firstMode.VMTShare = new V4Entities.ParameterTS(data, "%", 100, 0, "");
                }

                data.VehiclesData.Add(vehicle.Id, vehicle);
            }

            // The converted vehicles replace the children of the vehicles element in the reloaded
            // document, and the element itself stays in place.
            XmlNode vehiclesNode = data.VehiclesData.ToXmlNode(document);
            document.SelectSingleNode("greet/data/vehicles").InnerXml = vehiclesNode.InnerXml;

            //Values stored as attributes become time series nodes
            V4.GData conversionData = new V4.GData();
            // A separate GData registers the parameters built for the attribute conversions below,
            // which keeps them out of data.
            foreach (XmlNode emissionNode in document.SelectNodes("/greet/data/processes/stationary/other_emissions/emission"))
            {
                // For emissions, the amount's time series children replace the node's children.
                // The step conversion below appends whole nodes instead.
                emissionNode.InnerXml = TimeSeriesNodeFromAttribute(conversionData, document, emissionNode.Attributes["amount"], "emission").InnerXml;
                emissionNode.Attributes.Remove(emissionNode.Attributes["amount"]);
            }

            foreach (XmlNode stepNode in document.SelectNodes("/greet/data/processes/transportation/step"))
            {
                XmlNode distanceNode = TimeSeriesNodeFromAttribute(conversionData, document, stepNode.Attributes["distance"], "distance");
                XmlNode shareNode = TimeSeriesNodeFromAttribute(conversionData, document, stepNode.Attributes["share"], "share");
                XmlNode urbanShareNode = TimeSeriesNodeFromAttribute(conversionData, document, stepNode.Attributes["urban_share"], "urban_share");
                // The three step attributes become child nodes appended after the existing
                // content, and the attributes are then removed.
                stepNode.InnerXml += distanceNode.OuterXml + shareNode.OuterXml + urbanShareNode.OuterXml;
                stepNode.Attributes.Remove(stepNode.Attributes["distance"]);
                stepNode.Attributes.Remove(stepNode.Attributes["share"]);
                stepNode.Attributes.Remove(stepNode.Attributes["urban_share"]);
            }

            foreach (XmlNode materialNode in document.SelectNodes("/greet/data/modes/mode/energy_intensity/material_transported"))
            {
                // A material node gets the whole time series node, named ei, as its only content.
                materialNode.InnerXml = TimeSeriesNodeFromAttribute(conversionData, document, materialNode.Attributes["ei"], "ei").OuterXml;
                materialNode.Attributes.Remove(materialNode.Attributes["ei"]);
            }

            // Share attributes on group shares, their technologies, group input technologies and
            // plain input technologies each become a share node placed before the existing
            // children.
            foreach (string sharePath in new string[] { "/greet/data/processes/stationary/group/shares/input",
                                                        "/greet/data/processes/stationary/group/shares/input/technology",
                                                        "/greet/data/processes/stationary/group/input/technology",
                                                        "/greet/data/processes/stationary/input/technology" })
            {
                foreach (XmlNode inputNode in document.SelectNodes(sharePath))
                {
                    inputNode.InnerXml = TimeSeriesNodeFromAttribute(conversionData, document, inputNode.Attributes["share"], "share").OuterXml + inputNode.InnerXml;
                    inputNode.Attributes.Remove(inputNode.Attributes["share"]);
                }
            }

            foreach (XmlNode modeNode in document.SelectNodes("/greet/data/modes/mode"))
            {
                if (modeNode.Attributes["name"] != null)
                {
                    // Every mode with a name gets a bsfc_adjustment series placed first: 14.42
                    // g/kWh when the name contains barge in any case, 0 otherwise.
                    double bsfc = modeNode.Attributes["name"].Value.ToLower().Contains("barge") ? 14.42 : 0;
                    var bsfcAdjustment = new V4Entities.ParameterTS(conversionData, "g/kWh", bsfc, 0, "");
                    modeNode.InnerXml = bsfcAdjustment.ToXmlNode(document, "bsfc_adjustment").OuterXml + modeNode.InnerXml;
                }
            }

            // Each listed attribute that a mode has becomes a time series node of the same name
            // and is prepended. The final child order is therefore the present attributes in
            // reverse list order, then bsfc_adjustment, then the earlier content.
            foreach (string attributeName in new string[] { "fuel_economy_from", "fuel_economy_to", "average_speed", "ei",
                                                            "load_factor_from", "load_factor_to", "typical_fc", "typical_hp", "hp_factor" })
            {
                foreach (XmlNode modeNode in document.SelectNodes("/greet/data/modes/mode"))
                {
                    if (modeNode.Attributes[attributeName] != null)
                    {
                        modeNode.InnerXml = TimeSeriesNodeFromAttribute(conversionData, document, modeNode.Attributes[attributeName], attributeName).OuterXml + modeNode.InnerXml;
                        modeNode.Attributes.Remove(modeNode.Attributes[attributeName]);
                    }
                }
            }

            // This save overwrites the intermediate text written earlier to the same path.
            document.Save(filenameOut);

            return bConverted;
        }

        /// <summary>
        /// Creates a single value time series from the value of an attribute and returns its xml node
        /// </summary>
        static XmlNode TimeSeriesNodeFromAttribute(V4.GData data, XmlDocument document, XmlAttribute attribute, string nodeName)
        {
            // The attribute value is parsed into a parameter registered in the given data and
            // stored as the only entry of a time series, under key 0.
            V4Entities.Parameter parameter = data.ParametersData.CreateRegisteredParameter(attribute, "1");
            var timeSeries = new V4Entities.ParameterTS();
            timeSeries.Add(0, parameter);
            return timeSeries.ToXmlNode(document, nodeName);
        }


        #region UpgradeFunctionality


        /// <summary>
        /// Converts a greet v3 or v2 format file into the latest version
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="backupString">A string suffix to use for backup, for example "_backup" "_old"</param>
        /// <returns></returns>
        public static string UpgradeToLatestVersion(string filename, string backupString)
        {
            // A file below the last known version is backed up and then upgraded one step at a
            // time. A file already at the latest version is returned as is, with no backup made.
            float v = FindVersion(filename);

            // IndexOf uses exact float equality, which works because detection only produces the
            // listed literal values or -1.
            int versionIdx = KnownVersions.IndexOf(v);

            if (versionIdx == -1)
                throw new Exception("Unknown file type");

            if (versionIdx == KnownVersions.Count - 1)
                return filename; //No upgrade needed, already on the latest version


            //Create backup copy of the file in a Temp folder, a number is appended to handle duplicate backups
            string exte = Path.GetExtension(filename);

            // The backup goes into a Temp folder beside the file and carries the given suffix:
            // data/fuel.greet with _backup gives data/Temp/fuel_backup.greet.
            string backupPath = Path.Combine(Path.GetDirectoryName(filename), "Temp",
                Path.GetFileNameWithoutExtension(filename) + backupString + exte);

            FilesFolders.CreateFolder(backupPath);

            int plusone = 1;
            string numberedBackupPath = backupPath;
            // If that name is taken, a counter is appended and the extension becomes .greet,
            // giving fuel_backup1.greet, fuel_backup2.greet and so on until a free name is found.
            while (new FileInfo(numberedBackupPath).Exists)
            {
                exte = Path.GetExtension(backupPath);
                numberedBackupPath = backupPath.Substring(0, backupPath.Length - exte.Length) + plusone + ".greet";
                plusone++;
            }

            File.Copy(filename, numberedBackupPath);


            string newPath = filename;


            string result = "";
            // Each step converts the previous step's output, and each output name builds on the
            // previous one. A version-2 fuel.greet produces fuel-Upgraded v3.greet and then
            // fuel-Upgraded v3-Upgraded v4.greet, which is returned. The input file itself is not
            // modified.
            for (int i = versionIdx; i < KnownVersions.Count - 1; i++)
            {
                var dir = Path.GetDirectoryName(filename);
                result = Path.Combine(dir,
                  Path.GetFileNameWithoutExtension(newPath) + "-Upgraded v" + KnownVersions[i + 1] + Path.GetExtension(newPath));


                Convert(newPath, result, KnownVersions[i + 1]);

                newPath = result;
            }

            return result;
        }
        #endregion
    }
}
