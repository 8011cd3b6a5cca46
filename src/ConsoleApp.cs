/*
 * Registers two CodeDOM compiler entries in a .NET XML configuration file. Main takes the file
 * path and version from the arguments or from defaults, loads the XML, and looks for a compilers
 * element in the top-level system.codedom and system.web sections, either directly or under
 * compilation. When none is found it creates one. It then calls Upsert on that element once for
 * each language name. Upsert edits the shared XmlDocument in memory, and Main copies the file to a
 * backup before overwriting it.
 */
namespace BranoMex.Oxygene.InstallCodeDom
{
using System;

using System.Xml;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security;

class ConsoleApp
{
    static String GetOxygeneVersion()
    {
        AssemblyName lName = typeof(ConsoleApp).Assembly.GetName();
        return lName.Version.Major.ToString() + "." 
        + lName.Version.Minor.ToString() + "." 
        + lName.Version.Build.ToString() + "." 
        + lName.Version.Revision.ToString();
    }

    static String GetConfigFile()
    {
        // Builds the default path from the directory of the assembly that defines String, giving
        // that directory\CONFIG\machine.config.
        return Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(String).Assembly.Location), "CONFIG"), "machine.config");
    }

    public static void Main(String[] args)
    {
        Console.WriteLine(Properties.Strings.Banner, GetOxygeneVersion());
        Console.WriteLine();

        // Three or more arguments, or "/?" as the only argument, print the usage text and stop;
        // zero, one or two arguments go on.
        if ((args.Length > 2) || ((args.Length == 1) && (args[0] == "/?")))
        {
            Console.WriteLine("  " + Properties.Strings.Syntax1);
            Console.WriteLine("  " + Properties.Strings.Syntax2);
            Console.WriteLine("  " + Properties.Strings.Syntax3);
            return;
        }

        String lConfigFile;
        // The first argument, if present, overrides the default configuration file path.
        if (args.Length >= 1)
           lConfigFile = args[0];
        else
           lConfigFile = GetConfigFile();

        String lVersion;
        // The second argument, if present, replaces this program's own version in the type
        // attribute.
        if (args.Length >= 2)
            lVersion = args[1];
        else
            lVersion = GetOxygeneVersion();
        
        if (!File.Exists(lConfigFile))
        {
           Console.WriteLine(Properties.Strings.FileDoesNotExist, lConfigFile);
           return;
        }

        Console.WriteLine(String.Format(Properties.Strings.ProcessingFile, lConfigFile));
        Console.WriteLine(String.Format(Properties.Strings.OxygeneVersionIs, lVersion));

        XmlDocument lXml = new XmlDocument();
        // With no resolver, loading does not fetch external resources such as DTDs referenced by
        // the file.
        lXml.XmlResolver = null;
        lXml.Load(lConfigFile);
        Boolean lInserted = false;

        foreach (XmlNode lNode in lXml.DocumentElement.ChildNodes)
        {
            // Only direct children of the root element are examined, so a section nested deeper is
            // not found.
            if ((lNode.Name == "system.codedom") || (lNode.Name == "system.web"))
            {
                foreach (XmlNode lSystem in lNode.ChildNodes)
                {
                    if (lSystem.Name == "compilers")
                    {
                        Upsert("Chrome", lSystem, lXml, lVersion);
                        Upsert("Oxygene", lSystem, lXml, lVersion);
                        lInserted = true;
                        break;
                    }
                    else if (lSystem.Name == "compilation")
                    {
                        // Covers the layout where compilers sits under a compilation element
                        // rather than directly under the section.
                        foreach (XmlNode lCompilation in lSystem.ChildNodes)
                        {
                           if (lCompilation.Name == "compilers")
                           {
                               Upsert("Chrome", lCompilation, lXml, lVersion);
                               Upsert("Oxygene", lCompilation, lXml, lVersion);
                               lInserted = true;
                               break;
                           }
                        }
                    }
                }

                // A compilers element is created here only under system.codedom; a system.web
                // section without one is left unchanged.
                if (!lInserted && lNode.Name == "system.codedom")
                {
                    // > .NET 4.0 machine.version
                    Console.WriteLine(Properties.Strings.AddingNewCompilersEntry);
                    XmlElement lNew = lXml.CreateElement("compilers");
                    lNode.AppendChild(lNew);
                    Upsert("Chrome", lNew, lXml, lVersion);
                    Upsert("Oxygene", lNew, lXml, lVersion);
                    lInserted = true;
                }
            }
            // Once any section has received the entries, the scan stops, so sections after it are
            // not touched.
            if (lInserted) break;
        }

        // Runs when the root has no usable section, appending a new system.codedom with a
        // compilers element at the end of the root.
        if (!lInserted)
        {
            Console.WriteLine(Properties.Strings.AddingNewCodeDomEntry);
            XmlElement lCodeDom = lXml.CreateElement("system.codedom");
            lXml.DocumentElement.AppendChild(lCodeDom);

            Console.WriteLine(Properties.Strings.AddingNewCompilersEntry);
            XmlElement lNew = lXml.CreateElement("compilers");
            lCodeDom.AppendChild(lNew);
            Upsert("Chrome", lNew, lXml, lVersion);
            Upsert("Oxygene", lNew, lXml, lVersion);
            lInserted = true;
        }

        if (lInserted)
        { // backup and save the file
           // The backup is taken from the unchanged file on disk and overwrites any earlier backup
           // with the same name.
           File.Copy(lConfigFile, lConfigFile + ".oxygene.backup", true);
           try
           {
            lXml.Save(lConfigFile);
            Console.WriteLine(Properties.Strings.Done);
           }
           catch (IOException exc)
           {
             Console.WriteLine(String.Format(Properties.Strings.ErrorUpdatingFileExceptionMessage, exc.Message));
           }
        }
    }

    /// <summary>
    /// Finds or adds the compiler element whose language starts with aLangName, case-insensitively,
    /// then overwrites its language, extension and type. If several entries match, the last one in
    /// document order is updated and the others stay as they are.
    /// </summary>
    static void Upsert(String aLangName, XmlNode aCompilers, XmlDocument aXml, String aVersion)
    {
        // A later match replaces an earlier one in lCompiler.
        XmlElement lCompiler = null;
        foreach (XmlNode lNode in aCompilers.ChildNodes)
        {
            // The cast assumes an element node, and the prefix test means a language value of
            // "Chrome 2" or "oxygene" also matches.
            if (lNode.Name == "compiler" && ((XmlElement)lNode).GetAttribute("language").ToLower().StartsWith(aLangName.ToLower()))
            {
                Console.WriteLine("Found " + aLangName + " entry, updating.");
                lCompiler = lNode as XmlElement;
            }
        }
        if (lCompiler == null)
        {
            Console.WriteLine(Properties.Strings.AddingNewEntry, aLangName);
            lCompiler = aXml.CreateElement("compiler");
            aCompilers.AppendChild(lCompiler);
        }

        // Rewriting language replaces a longer matched value with the exact name, and extension
        // and type are always overwritten, even on an existing entry.
        lCompiler.SetAttribute("language", aLangName);
        lCompiler.SetAttribute("extension", ".pas");
        lCompiler.SetAttribute("type", String.Format("BranoMex.Oxygene.CodeDom.OxygeneCodeProvider, BranoMex.Oxygene.CodeModel, Version={0}, Culture=neutral, PublicKeyToken=3df3cad1b7aa5098", aVersion));
    }
}
}
