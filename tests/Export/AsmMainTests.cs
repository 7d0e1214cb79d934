using Asm_LorvoNor;
using IExport;

namespace Tests.Export;

public class AsmMainTests
{
    [Fact]
    public void WritesXmlAndXsdAndKeepsExistingFileUnlessOverwrite()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "out.xml");
        var protocols = new List<CbExportProtocolModel> { new CbExportProtocolModel { DutyNr = "E-17", SerialNr = 4711, CheckBoxName = "CB1" } };
        var export = new AsmMain();
        try
        {
            File.WriteAllText(path, "old");
            export.ExportProtocol(protocols, new Dictionary<string, string> { ["p"] = path });
            Assert.Equal("old", File.ReadAllText(path));
            Assert.False(File.Exists(Path.Combine(dir, "out.xsd")));

            export.ExportProtocol(protocols, new Dictionary<string, string> { ["p"] = "'" + path + "'", ["o"] = "", ["x"] = "" });
            var xml = File.ReadAllText(path);
            Assert.Contains("<Protocol>", xml);
            Assert.Contains("<DutyNr>E-17</DutyNr>", xml);
            Assert.Contains("schema", File.ReadAllText(Path.Combine(dir, "out.xsd")));

            Assert.Throws<InvalidDataException>(() => export.ExportProtocol(protocols, new Dictionary<string, string> { ["p"] = Path.Combine(dir, "missing", "x.xml") }));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
