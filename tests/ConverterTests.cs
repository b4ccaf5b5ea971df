/*
 * Exercises DataFormatConverter end to end on a copy of a version 2 sample file: version
 * detection, conversion from 2 to 3 and from 3 to 4 with plain and gzip-compressed inputs, copying
 * of a file already at version 4, and the upgrade chain with its backups. xUnit makes a new
 * instance for each test and calls Dispose afterwards, so every test gets its own temporary
 * folder, created in the constructor and deleted when it ends. V3 is the shared first step for the
 * version 3 and version 4 checks. Attr reads single attributes from the written XML, and Number
 * takes the numeric first field of a value string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Greet.Model.DataConverter;
using Xunit;

public class ConverterTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps this folder apart from those of other tests and from
    /// anything left by earlier runs.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "converter-tests-" + Guid.NewGuid());
    readonly string sample;

    public ConverterTests()
    {
        Directory.CreateDirectory(folder);
        sample = Path.Combine(folder, "sample.greet");
        // Tests work on this copy, so the outputs written beside the input and the Temp backups
        // never touch the sample shipped with the test build.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-v2.greet"), sample);
    }

    public void Dispose()
    {
        // Deleting recursively also removes the Temp backup folder that the upgrade tests create.
        Directory.Delete(folder, true);
    }

    string PathOf(string name)
    {
        return Path.Combine(folder, name);
    }

    string Gzip(string file)
    {
        // The .greet ending is kept, so the gzip file differs from the plain one only in its
        // bytes.
        string gz = file + ".gz.greet";
        using (FileStream output = File.Create(gz))
        using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(File.ReadAllBytes(file));
        return gz;
    }

    static XmlDocument Load(string file)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(file);
        return doc;
    }

    static string Attr(XmlNode node, string xpath)
    {
        // If the XPath matches nothing, SelectSingleNode returns null and this line throws, so a
        // missing node fails the test.
        return node.SelectSingleNode(xpath).Value;
    }

    /// <summary>The number before the first ';' of a value string.</summary>
    static double Number(string valueString)
    {
        // For example, "14.42;g/kWh;..." gives 14.42; the invariant culture keeps '.' as the
        // decimal point whatever the machine's locale.
        return double.Parse(valueString.Split(';')[0], System.Globalization.CultureInfo.InvariantCulture);
    }

    string V3()
    {
        string v3 = PathOf("v3.greet");
        // True is expected for a real conversion; ConvertCopiesAVersion4File shows that a plain
        // copy returns false.
        Assert.True(DataFormatConverter.Convert(sample, v3, 3));
        return v3;
    }

    [Fact]
    public void FindVersionDetectsPlainAndGzipFilesAndRejectsOthers()
    {
        Assert.Equal(2f, DataFormatConverter.FindVersion(sample));
        Assert.Equal(2f, DataFormatConverter.FindVersion(Gzip(sample)));
        // A missing file, XML that is not a greet file and random bytes must all give -1 rather
        // than throw.
        Assert.Equal(-1f, DataFormatConverter.FindVersion(PathOf("missing.greet")));
        File.WriteAllText(PathOf("other.xml"), "<project><item id=\"1\" /></project>");
        Assert.Equal(-1f, DataFormatConverter.FindVersion(PathOf("other.xml")));
        File.WriteAllBytes(PathOf("bytes.greet"), new byte[] { 1, 2, 3, 250, 251, 0, 7 });
        Assert.Equal(-1f, DataFormatConverter.FindVersion(PathOf("bytes.greet")));
    }

    [Fact]
    public void ConvertV2ToV3WritesIdsMatrixGraphAndLossUnits()
    {
        string v3 = V3();
        Assert.Equal(3f, DataFormatConverter.FindVersion(v3));
        XmlDocument doc = Load(v3);
        XmlNode transport = doc.SelectSingleNode("greet/data/processes/transportation[@id='101']");
        XmlNode mainInput = transport.SelectSingleNode("input[@main='True']");
        // The main input of transport process 101 must point to resource 2, come from the selected
        // process and have an amount of 1.
        Assert.Equal("2", Attr(mainInput, "@resource"));
        Assert.Equal("SelectedProcess", Attr(mainInput, "@source"));
        Assert.Equal(1, Number(Attr(mainInput, "amount/entry/@value")));

        XmlNode refinery = doc.SelectSingleNode("greet/data/processes/stationary[@id='100']");
        string output = Attr(refinery, "output/@id"), input = Attr(refinery, "input/@id");
        // The ids of the output and the input are read back from the converted file, and that cell
        // of the refinery matrix must hold 0.9.
        Assert.Equal("0.9", Attr(refinery, $"carbon_matrix/cell[@output='{output}' and @input='{input}']/@value"));
        Assert.Equal("0", Attr(transport, "carbon_matrix/cell/@value"));

        XmlNode pathway = doc.SelectSingleNode("greet/data/pathways/pathway[@id='22']");
        string from = Attr(pathway, "vertex[@model='100']/@id"), to = Attr(pathway, "vertex[@model='101']/@id");
        // The edge must run from the vertex for process 100 to the vertex for process 101, and it
        // must name the refinery output and the transport main input by their new ids.
        XmlNode edge = pathway.SelectSingleNode($"edge[@output_vertex='{from}' and @input_vertex='{to}']");
        Assert.Equal(output, Attr(edge, "@output"));
        Assert.Equal(Attr(mainInput, "@id"), Attr(edge, "@input"));

        // The fourth ';' field of the loss rate must carry the group name percent_distance.
        Assert.Equal("percent_distance", Attr(transport, "step/loss/@rate").Split(';')[3]);
        Assert.Equal(Attr(pathway, "@main_output"), Attr(doc, "greet/data/mixes/mix/pathway/@output"));
    }

    [Fact]
    public void ConvertV3ToV4PlainAndGzipWritesVehiclesAndTimeSeries()
    {
        string v3 = V3();
        foreach (string input in new[] { v3, Gzip(v3) })
        {
            string v4 = input + "-v4.greet";
            Assert.True(DataFormatConverter.Convert(input, v4, 4));
            Assert.Equal(4f, DataFormatConverter.FindVersion(v4));
            XmlNode vehicles = Load(v4).SelectSingleNode("greet/data/vehicles");

            // 112194 Btu/gal over 25 mi/gal, in J/m, split between the two fuels.
            double expected = 112194 / 25d * 1055.05585262 / 1609.344;
            // 112194 / 25 = 4487.76 Btu/mi, which is about 2942.09 J/m, and the fuel entries must
            // add up to that to 6 decimal places.
            double total = vehicles.SelectNodes("vehicle[@id='1']/mode/plant/fuel/consumption/entry/@value").Cast<XmlNode>().Sum(v => Number(v.Value));
            Assert.Equal(expected, total, 6);
            // Only the first field is checked, to 9 decimal places.
            Assert.Equal(0.45, Number(Attr(vehicles, "vehicle[@id='2']/mode/plant/emission[@gas='1']/entry/@value")), 9);
            double shares = vehicles.SelectNodes("vehicle[@id='3']/mode/vmt_share/entry/@value").Cast<XmlNode>().Sum(v => Number(v.Value));
            // The vmt shares of vehicle 3's modes must add up to 100.
            Assert.Equal(100, shares, 9);
            // The cd mode takes the table row whose distance is closest to 30 miles.
            Assert.StartsWith("900;Btu/mi;", Attr(vehicles, "vehicle[@id='3']/mode[@name='cd']/plant/fuel/consumption/entry/@value"));

            XmlNode data = vehicles.ParentNode;
            // Each check fixes the number and the unit text that start a value string: g/kWh for
            // the barge adjustment, %/m for losses, Btu/(ton mi) for energy intensity, and mi for
            // distances.
            Assert.StartsWith("14.42;g/kWh;", Attr(data, "modes/mode[@name='Ocean barge']/bsfc_adjustment/entry/@value"));
            Assert.StartsWith("0.0001;%/m;", Attr(data, "processes/transportation/step/loss/@rate"));
            Assert.StartsWith("403;Btu/(ton mi);", Attr(data, "modes/mode/energy_intensity/material_transported/ei/entry/@value"));
            // The current year must start with 2015 followed by an empty field.
            Assert.StartsWith("2015;;0;;True;", Attr(data, "../basic_parameters/@current_year"));
            Assert.StartsWith("200;mi;", Attr(data, "processes/transportation/step/distance/entry/@value"));
        }

        // Fuels without a heating value still get their whole shares, and a date in the last
        // trailing field moves to the middle one.
        File.WriteAllText(v3, File.ReadAllText(v3).Replace("<fuel resource=\"3\" share=\"1\" />", "<fuel resource=\"3\" share=\"0.5\" /><fuel resource=\"4\" share=\"0.5\" />")
            .Replace("urban_share=\"62;0;True;percentage;;;;;\" base_mpg=\"1\"", "urban_share=\"62;0;True;percentage;;;a;b;2014-05-01\" base_mpg=\"1\""));
        // The version 3 file was rewritten in place just above, so this converts the edited
        // content.
        Assert.True(DataFormatConverter.Convert(v3, PathOf("v4.greet"), 4));
        XmlNode changed = Load(PathOf("v4.greet")).SelectSingleNode("greet/data/vehicles");
        double sum = changed.SelectNodes("vehicle[@id='2']/mode/plant/fuel/consumption/entry/@value").Cast<XmlNode>().Sum(v => Number(v.Value));
        // 112194 / (25 × 1.25) = 3590.208 Btu/mi, which is about 2353.67 J/m.
        Assert.Equal(112194 / (25 * 1.25) * 1055.05585262 / 1609.344, sum, 6);
        // The edit above gave the urban share the trailing fields a;b;2014-05-01.
        Assert.EndsWith(";b;2014-05-01;a", Attr(changed, "vehicle[@id='1']/@urban_share"));
    }

    [Fact]
    public void ConvertCopiesAVersion4File()
    {
        // Upgrading the version 2 sample produces a version 4 file to copy.
        string v4 = DataFormatConverter.UpgradeToLatestVersion(sample, "_backup");
        // False means nothing was converted, yet the output must still have the same text as the
        // input.
        Assert.False(DataFormatConverter.Convert(v4, PathOf("copy.greet"), 4));
        Assert.Equal(File.ReadAllText(v4), File.ReadAllText(PathOf("copy.greet")));
        // Upgrading a file that is already at version 4 returns its own path.
        Assert.Equal(v4, DataFormatConverter.UpgradeToLatestVersion(v4, "_backup"));
    }

    [Fact]
    public void UpgradeToLatestVersionKeepsBackupsAndRejectsUnknownFiles()
    {
        string result = DataFormatConverter.UpgradeToLatestVersion(sample, "_backup");
        // Each step appends -Upgraded vN to the file name, and the intermediate version 3 file
        // stays beside the result.
        Assert.Equal(PathOf("sample-Upgraded v3-Upgraded v4.greet"), result);
        Assert.Equal(4f, DataFormatConverter.FindVersion(result));
        Assert.Equal(3f, DataFormatConverter.FindVersion(PathOf("sample-Upgraded v3.greet")));
        // The backup is an unchanged copy of the input, kept under Temp and named with the given
        // suffix.
        Assert.Equal(File.ReadAllText(sample), File.ReadAllText(PathOf("Temp/sample_backup.greet")));

        DataFormatConverter.UpgradeToLatestVersion(sample, "_backup");
        // A second upgrade of the same file gives its backup a number instead of overwriting the
        // first backup.
        Assert.True(File.Exists(PathOf("Temp/sample_backup1.greet")));
        // Starting from the version 3 file skips the step from 2 to 3 and ends on the same version
        // 4 name, and the backup is named after the version 3 file.
        Assert.Equal(PathOf("sample-Upgraded v3-Upgraded v4.greet"), DataFormatConverter.UpgradeToLatestVersion(PathOf("sample-Upgraded v3.greet"), "_backup"));
        Assert.True(File.Exists(PathOf("Temp/sample-Upgraded v3_backup.greet")));

        File.WriteAllText(PathOf("other.greet"), "<greet />");
        // Assert.Throws requires this exact type, so the rejection must be a plain Exception with
        // exactly this message.
        Exception error = Assert.Throws<Exception>(() => DataFormatConverter.UpgradeToLatestVersion(PathOf("other.greet"), "_backup"));
        Assert.Equal("Unknown file type", error.Message);
    }
}
