// Detects the version of a data file, upgrades it to the latest version and prints the result.
using System;
using Greet.Model.DataConverter;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- FILE");
    return 1;
}
Console.WriteLine("version: " + DataFormatConverter.FindVersion(args[0]));
try
{
    string upgraded = DataFormatConverter.UpgradeToLatestVersion(args[0], "_backup");
    Console.WriteLine("upgraded: " + upgraded);
    Console.WriteLine("version: " + DataFormatConverter.FindVersion(upgraded));
    return 0;
}
catch (Exception e)
{
    Console.WriteLine("error: " + e.Message);
    return 1;
}
