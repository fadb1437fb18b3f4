//EXAMPLE: Does the host's part for a SCADA package: its installer puts the SAF in place and registers
//RAVDesk as regasm /codebase would; at startup the package creates RAVDesk, calls RAV and reads the properties.
//Run: mono RAVExample.exe PKG1 [http://127.0.0.1:8799]
using System;
using System.IO;
using Microsoft.Win32;

namespace RAVDesktop
{
    public class RAVExample
    {
        public static String safFolder = Path.DirectorySeparatorChar == '\\' ? @"c:\RAVcomponents\xmlfiles" : "/RAVcomponents/xmlfiles";

        static void Main(String[] args)
        {
            if (args.Length > 1) { installSAF(args[0], 1, args[1]); }
            registerRAVDesk();

            _COMProperties rav = new RAVDesk();
            ((RAVDesk)rav).RAV(args[0]);
            Console.WriteLine("PackageID:        " + rav.PackageID);
            Console.WriteLine("AccessLevel:      " + rav.AccessLevel);
            Console.WriteLine("ClientStatus:     " + rav.ClientStatus);
            Console.WriteLine("NoRunsUsed:       " + rav.NoRunsUsed);
            Console.WriteLine("LastErrorMessage: " + rav.LastErrorMessage);
        }

        //SUB: Installs the package's encrypted SAF in the folder where getPropertyID reads it.
        public static void installSAF(String packageID, int propertyID, String webServiceURL)
        {
            String plain = Path.GetTempFileName();
            File.WriteAllText(plain, "<RAVSAF>\n  <PropertyID>" + propertyID + "</PropertyID>\n  <PropertyName>" + packageID +
                " site</PropertyName>\n  <WebServiceURL>" + webServiceURL + "</WebServiceURL>\n</RAVSAF>\n");
            Directory.CreateDirectory(safFolder);
            String saf = Path.Combine(safFolder, "RAVSAF-" + packageID + ".XML");
            File.Delete(saf);
            RAVDesk.Encrypt(plain, saf, "ENCRYPTION_PASSWORD_PLACEHOLDER");
            File.Delete(plain);
        }

        //SUB: Registers RAVDesk in the registry as regasm /codebase does.
        public static void registerRAVDesk()
        {
            String clsid = typeof(RAVDesk).GUID.ToString("B").ToUpper();
            Registry.ClassesRoot.CreateSubKey(@"RAVDesk.RAVDesk.1\CLSID").SetValue("", clsid);
            Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32").SetValue("codebase", "file:///" + new Uri(typeof(RAVDesk).Assembly.CodeBase).LocalPath);
        }
    }
}
