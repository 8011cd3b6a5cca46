/*
 * Runs the ConsoleApp entry point against temporary config files and checks both its printed
 * output and the rewritten XML. Each test gets a fresh folder holding a web.config, which Dispose
 * deletes. Run captures console output, and RunOn writes the input XML, runs the tool and reloads
 * the result. AssertEntries then checks that Chrome and Oxygene compiler entries exist with the
 * expected version. Runs that give no version are expected to write 1.0.0.0.
 */
namespace BranoMex.Oxygene.InstallCodeDom.Tests
{
using System;
using System.IO;
using System.Xml;
using Xunit;

// One class, so that the tests that swap Console.Out never run side by side.
public class ConsoleAppTests : IDisposable
{
    /// <summary>
    /// The {0} slot takes the compiler elements that String.Format splices into an otherwise fixed
    /// system.codedom section.
    /// </summary>
    const String Codedom = "<configuration><system.codedom><compilers>{0}</compilers></system.codedom></configuration>";
    /// <summary>
    /// A new GUID folder per test instance keeps the files and backups of different tests apart;
    /// Dispose removes it recursively, backups included.
    /// </summary>
    readonly String fFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly String fFile;

    public ConsoleAppTests()
    {
        Directory.CreateDirectory(fFolder);
        fFile = Path.Combine(fFolder, "web.config");
    }

    public void Dispose()
    {
        Directory.Delete(fFolder, true);
    }

    /// <summary>
    /// The finally block restores the previous writer even when Main throws, so later tests do not
    /// write into a stale StringWriter.
    /// </summary>
    static String Run(params String[] aArgs)
    {
        TextWriter lOld = Console.Out;
        StringWriter lOut = new StringWriter();
        Console.SetOut(lOut);
        try
        {
            ConsoleApp.Main(aArgs);
        }
        finally
        {
            Console.SetOut(lOld);
        }
        return lOut.ToString();
    }

    XmlDocument RunOn(String aXml, params String[] aMoreArgs)
    {
        File.WriteAllText(fFile, aXml);
        String[] lArgs = new String[aMoreArgs.Length + 1];
        lArgs[0] = fFile;
        aMoreArgs.CopyTo(lArgs, 1);
        Assert.EndsWith("Done." + Environment.NewLine, Run(lArgs));
        XmlDocument lXml = new XmlDocument();
        lXml.Load(fFile);
        return lXml;
    }

    static void AssertEntries(XmlNode aCompilers, String aVersion)
    {
        foreach (String lLanguage in new String[] { "Chrome", "Oxygene" })
        {
            XmlElement lCompiler = (XmlElement)aCompilers.SelectSingleNode("compiler[@language='" + lLanguage + "']");
            Assert.Equal(".pas", lCompiler.GetAttribute("extension"));
            Assert.Contains("Version=" + aVersion + ",", lCompiler.GetAttribute("type"));
        }
    }

    [Fact]
    public void UsagePrintsSyntaxAndTouchesNoFile()
    {
        File.WriteAllText(fFile, "<configuration/>");
        // Both an explicit /? and one argument too many must print the usage text; the second line
        // of that output is not checked.
        foreach (String[] lArgs in new String[][] { new String[] { "/?" }, new String[] { fFile, "1.0.0.0", "x" } })
        {
            String[] lLines = Run(lArgs).Split(new String[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Matches(@"^Oxygene Install CodeDom v\d+\.\d+\.\d+\.\d+$", lLines[0]);
            Assert.Equal("  InstallCodeDom [<machine.config file> [<Oxygene-Version>]]", lLines[2]);
            Assert.StartsWith("  If no machine.config file", lLines[3]);
            Assert.StartsWith("  If no version number", lLines[4]);
        }
        // The file must be left untouched and no backup created.
        Assert.Equal("<configuration/>", File.ReadAllText(fFile));
        Assert.False(File.Exists(fFile + ".oxygene.backup"));
    }

    [Fact]
    public void NamedFileGetsBothEntriesWithToolVersionAndBackup()
    {
        String lOriginal = String.Format(Codedom, "<compiler language='c#' extension='.cs' type='C'/>");
        XmlDocument lXml = RunOn(lOriginal);
        String lVersion = typeof(ConsoleApp).Assembly.GetName().Version.ToString();
        XmlNode lCompilers = lXml.SelectSingleNode("/configuration/system.codedom/compilers");
        AssertEntries(lCompilers, lVersion);
        // The count of three is the original c# entry plus the two added ones.
        Assert.Equal(3, lCompilers.ChildNodes.Count);
        Assert.Equal(lOriginal, File.ReadAllText(fFile + ".oxygene.backup"));
    }

    [Fact]
    public void GivenVersionGoesIntoTheType()
    {
        XmlDocument lXml = RunOn(String.Format(Codedom, ""), "9.8.7.6");
        AssertEntries(lXml.SelectSingleNode("/configuration/system.codedom/compilers"), "9.8.7.6");
    }

    [Fact]
    public void NoArgumentsUsesMachineConfigBesideTheCoreLibrary()
    {
        // Only the appearance of this default path in the output is checked, not whether that file
        // changes.
        String lDefault = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(String).Assembly.Location), "CONFIG"), "machine.config");
        Assert.Contains(lDefault, Run());
    }

    [Fact]
    public void MissingFileIsReportedAndNothingWritten()
    {
        Assert.Contains("ERROR: the specified file does not exist: " + fFile, Run(fFile));
        // An empty folder shows that neither the config nor a backup was created.
        Assert.Empty(Directory.GetFiles(fFolder));
    }

    [Fact]
    public void FailedSaveIsReported()
    {
        File.WriteAllText(fFile, "<configuration/>");
        // The open read handle with FileShare.Read still allows reading but blocks the save, which
        // sends the tool to its error path.
        using (new FileStream(fFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Contains("Error updating file: ", Run(fFile));
        }
    }

    [Fact]
    public void FirstSectionWinsAndSystemWebUsesCompilation()
    {
        // When both sections exist, only the first one in document order, here
        // system.web/compilation/compilers, gets the entries.
        XmlDocument lXml = RunOn("<configuration><system.web><compilation><compilers/></compilation></system.web>"
            + "<system.codedom><compilers/></system.codedom></configuration>");
        AssertEntries(lXml.SelectSingleNode("/configuration/system.web/compilation/compilers"), "1.0.0.0");
        Assert.Empty(lXml.SelectSingleNode("/configuration/system.codedom/compilers").ChildNodes);
    }

    [Fact]
    public void CodedomWithoutCompilersGetsOne()
    {
        // A system.web with no compilation child is skipped and stays empty, while the compilers
        // element is created under system.codedom.
        XmlDocument lXml = RunOn("<configuration><system.web/><system.codedom/></configuration>");
        AssertEntries(lXml.SelectSingleNode("/configuration/system.codedom/compilers"), "1.0.0.0");
        Assert.Empty(lXml.SelectSingleNode("/configuration/system.web").ChildNodes);
    }

    [Fact]
    public void NoSectionGetsNewCodedomAtTheEnd()
    {
        // With neither section present, a new system.codedom is appended as the last child, with
        // compilers as its first child.
        XmlDocument lXml = RunOn("<configuration><appSettings/></configuration>");
        Assert.Equal("system.codedom", lXml.DocumentElement.LastChild.Name);
        AssertEntries(lXml.DocumentElement.LastChild.FirstChild, "1.0.0.0");
    }

    [Fact]
    public void LastEntryMatchingByPrefixIgnoringCaseIsUpdated()
    {
        // Both entries match by case-insensitive prefix, but only the last one is rewritten in
        // place, giving OXYGENE, Oxygene and then Chrome.
        XmlDocument lXml = RunOn(String.Format(Codedom, "<compiler language='OXYGENE' type='A'/><compiler language='oxygene;pas' type='B'/>"));
        XmlNodeList lCompilers = lXml.SelectNodes("//compiler");
        Assert.Equal(3, lCompilers.Count);
        Assert.Equal("OXYGENE", ((XmlElement)lCompilers[0]).GetAttribute("language"));
        Assert.Equal("Oxygene", ((XmlElement)lCompilers[1]).GetAttribute("language"));
        AssertEntries(lCompilers[0].ParentNode, "1.0.0.0");
    }

    [Fact]
    public void CompilerWithoutLanguageIsNoMatchAndStays()
    {
        XmlDocument lXml = RunOn(String.Format(Codedom, "<compiler extension='.x' type='T'/>"));
        XmlNode lCompilers = lXml.SelectSingleNode("/configuration/system.codedom/compilers");
        // XmlDocument reserializes the attributes with double quotes, so the untouched element is
        // compared in that form.
        Assert.Equal("<compiler extension=\".x\" type=\"T\" />", lCompilers.FirstChild.OuterXml);
        AssertEntries(lCompilers, "1.0.0.0");
    }
}
}
