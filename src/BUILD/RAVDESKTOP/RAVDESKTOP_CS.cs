using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;


using System.Runtime.InteropServices;

namespace RAVDesktop	//OPEN NAMESPACE///////////////////////////////////////
{

    /// <summary>
    /// checkRAVDESKTOPCOM looks up this exact ProgId under HKEY_CLASSES_ROOT to find the DLL and
    /// the profile folder, so changing it breaks profile lookup.
    /// </summary>
    [Guid("503D96AC-53CB-472e-BFF8-2DD4B7FF42CC"),ProgId("RAVDesk.RAVDesk.1")]
    public class RAVDesk : _COMProperties
    {
//open class ////////////////////////////////////
private String PropertyName { get; set; }
public String PackageID { get; set; }
public int PropertyID { get; set; }
public int MachineNo { get; set; }
public String MachineName { get; set; }
public String LastIPUsed { get; set; }
public int LimitMachines { get; set; }
public DateTime InstallDate { get; set; }
public DateTime FirstUsedDate { get; set; }
public DateTime ActionDate { get; set; }
public DateTime DateLastConnected { get; set; }
public String AccessLevel { get; set; }
public int NoDaysAllowedWC { get; set; }
public int NoDaysAllowedTR { get; set; }
public int NoRunsAllowed { get; set; }
public int NoDaysUsed { get; set; }
public int NoRunsUsed { get; set; }
public int ClientStatus { get; set; }
public int Ownership { get; set; }
public String DeferredLevel { get; set; }
public String KeepRunning { get; set; }
public String LastErrorMessage { get; set; }
public String WebServiceURL { get; set; }
public String updateCount { get; set; }
public int NoDaysRemaining { get; set; }
public int NoRunsRemaining { get; set; }

volatile bool forcedActivation = false;
bool isOK = true;   //General loop control/flags
bool GoWebService = true;
bool loadingProperties = false;

String filename = "";   //file for local settings
String PathToRAVData = "";                  //Location of local settings
String PathToSAFData = Path.DirectorySeparatorChar == '\\' ? @"c:\RAVcomponents\xmlfiles" : "/RAVcomponents/xmlfiles";  //Location of SAF file (default)
/// <summary>
/// Starts with the separator so concatenation yields folder\CurrProf.XML.
/// </summary>
String currProfile = Path.DirectorySeparatorChar + "CurrProf.XML";  //name of the local settings file
String XMLFile = "";                    //Local settings file (path\name)
String WSURL = "";


/// <summary>
/// One block is shared and mutated by every public method on this instance.
/// </summary>
RAVDesktop.RAVWS.datablock SOAPdata = new RAVDesktop.RAVWS.datablock();   //Object that has all the XML settings for sending to and from WS

RAVDesktop.RAVWS.RAVWebService ws = new RAVDesktop.RAVWS.RAVWebService();   //Web Service


//FUNCTION: This the main function that all SCADA systems should call on startup of the package.
public void RAV(String inPackageID)
{

    // A PackageID already set on the instance wins over the argument; "unknown" is used only when
    // both are null.
    PackageID = PackageID ?? inPackageID ?? "unknown";

    initializeSOAPdata(ref SOAPdata);

    //Obtain current SAF File contents
    isOK = getPropertyID();
    if (isOK == false)
    {
        ClientStatus = 5;   //Corrupted SAF file error
        SOAPdata.ClientStatus = 5;
        AccessLevel = "00000";
        SOAPdata.AccessLevel = AccessLevel;
        // A message already set by getPropertyID is kept.
        if (LastErrorMessage == null | LastErrorMessage.Length == 0)
        {
            LastErrorMessage = "SAF File was corrupted, or could not be read. Validation has failed.";
        }
        SOAPdata.LastErrorMessage = LastErrorMessage;
        SOAPdata.PackageID = PackageID;
        SOAPdata.PropertyID = PropertyID;

        //Update profile settings
        RAVSaveSettings();
        return;
    }

    // WebServiceURL takes precedence; WSURL is used only if it is null.
    ws.Url = WebServiceURL ?? WSURL;  //Set Dynamic URL based on content of SAF (WSURL)
       
    //next test whether there is a local profile already and that the RAVCOMPONENT exists in the registry
    initializeSOAPdata(ref SOAPdata);
    int chkos = 0;
    chkos = checkProfileAndCOMreg();
    // 0 means a profile was found, 1 means no profile (continue as a new machine), 2 means
    // registration failed, 3 means an unexpected result.
    if (chkos > 1)
    {
        RAVSaveSettings();
        return;  //Local Profile not found, or RAV Engine isn't properly registered. KILL ALL.
    }
    else if (chkos == 0)  //load the local profile properties;
    {
        XMLFile = filename;
        isOK = LoadProperties(XMLFile);
        if (isOK == false)
        {
            //If we get corrupted local profile then we should refresh the local profile from the web service.
            isOK = RefreshConfig(PackageID);
            if (isOK == true)
            {
                RAVSaveSettings();
            }
            else
            {
                String logMessage = "The RAV Local profile could not be loaded and refresh attempt failed." + "\n" +
                      "Check that Internet access is available and there is write permission " + "\n" +
                      "for the User account, to the directory where the RAVDesktop component is registered.";
                int logMsgNumber = 200;
                logit(logMessage, logMsgNumber);
                ClientStatus = 6;   //Acess to both local and remote profiles failed
                SOAPdata.ClientStatus = 6;
                AccessLevel = "00000";
                SOAPdata.AccessLevel = AccessLevel;
                if (LastErrorMessage == null | LastErrorMessage.Length == 0)
                {
                    LastErrorMessage = "Access Denied. Use Event Viewer to see Application log for details.";
                }
                SOAPdata.LastErrorMessage = LastErrorMessage;
                SOAPdata.PackageID = PackageID;
                SOAPdata.PropertyID = PropertyID;
                return;  //Local profile corrupted and refresh attempt failed. KILL ALL.
            }
        }
    }
    else
    {
        SOAPdata.MachineNo = 0;
    }
       

    SOAPdata.PackageID = PackageID;
    SOAPdata.PropertyID = PropertyID;


    // The MachineNo property comes from a loaded profile; on a new instance without one it is 0,
    // which marks first activation.
    if (MachineNo == 0)
    {
        forcedActivation = true;  //We are going to update the DB profile and want it to be updated on validation
        SOAPdata.NoRunsUsed = 0;  //Init new profile variables
        SOAPdata.MachineNo = 0;   //This is the key to the web service to update the DB. 
        SOAPdata.MachineName = Environment.MachineName;
        SOAPdata.FirstUsedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
    }
    AccessLevel = SOAPdata.AccessLevel;
    if (AccessLevel == null)
    { SOAPdata.AccessLevel = "00000"; }

    if (SOAPdata.DateLastConnected == null) { GoWebService = true; }
    else
    {
        // The service is contacted at most once per calendar day; the time of day is ignored. A
        // first activation (MachineNo 0) forces the call even if the stored date is today.
        if (((DateTime)SOAPdata.DateLastConnected).Date == DateTime.Today & forcedActivation == false)
        { GoWebService = false; }
        else
        {
            forcedActivation = false;
            GoWebService = true;   //generate the flag that we need to contact the web service to check status
        }
    }
    if (SOAPdata.ClientStatus == null) { SOAPdata.ClientStatus = 0; }
    if (SOAPdata.LastErrorMessage == null) { SOAPdata.LastErrorMessage = "      "; }

    //If we are eligible to check the web service (once per day only) then call it
    if (GoWebService == true)
    {
        GoWebService = false;
        // A timeout of -1 waits indefinitely, so RAV blocks until the service answers or the
        // connection fails.
        ws.Timeout = -1;
        try
        {
            SOAPdata = ws.checkClientStatus(SOAPdata);
            // DateLastConnected moves to today only when the service call returns. On an exception
            // it keeps its old value, so the day window below counts from the last successful
            // contact.
            SOAPdata.DateLastConnected = DateTime.Today; //This will be saved out thru the profile
            //The reason we set DLC to today's date is we have contacted the 
            //web service and the web service has returned control.
            if (SOAPdata.ClientStatus == 1)  //:This has been activated in the DB
            {
                // The service reports 1 for a newly activated record. Locally, 1 means the
                // connection window expired, so it must become 0 before the local checks.
                SOAPdata.ClientStatus = 0;   //:and RAV Engine is now to set it to normal state
            }
        }
        catch (Exception ex)
        {

            //... and next, check and log whether this is any different from our present ClientStatus in the local profile
            //For Web Service problems:
            SOAPdata.LastErrorMessage = ex.Message.ToString();
            // Only a ConnectFailure is treated as offline and judged against the stored limits.
            // Every other service error gives status 8.
            if (ex is System.Net.WebException && ((System.Net.WebException)ex).Status == System.Net.WebExceptionStatus.ConnectFailure)
            {
                // No recorded runs means this is a first run that never reached the service, which
                // is fatal (status 7).
                if (SOAPdata.NoRunsUsed == 0)
                { SOAPdata.ClientStatus = 7; }  //FATAL problem since this is a first-time install
                else
                {
                    if ((DateTime.Today - (DateTime)SOAPdata.DateLastConnected).Days > SOAPdata.NoDaysAllowedWC)
                    { SOAPdata.ClientStatus = 1; }   //Unable to connect to the RAVDB has exceeded allowed time
                    else
                    {
                        if (SOAPdata.NoDaysUsed > SOAPdata.NoDaysAllowedTR & SOAPdata.NoDaysAllowedTR != 0)
                        { SOAPdata.ClientStatus = 2; }  //Number of days can run exceeded
                        else
                        {
                            if (SOAPdata.NoRunsUsed > SOAPdata.NoRunsAllowed & SOAPdata.NoRunsAllowed != 0)
                            { SOAPdata.ClientStatus = 3; } //Number of runs exceeded
                        }
                    }
                }
            }
            else
            { SOAPdata.ClientStatus = 8; }  //Catch-all for web service problems that GARROZO needs to know about
            
        }

    }

    if (updateCount != "false")
    {
        // The run is counted before the limits are checked. With NoRunsAllowed 5, the fifth run
        // gives 5 and passes, and the sixth gives 6 > 5 and sets status 3. Only the exact string
        // "false" skips the count; null or any other value counts.
        SOAPdata.NoRunsUsed = SOAPdata.NoRunsUsed + 1;
    }

    if (SOAPdata.ClientStatus == null) { SOAPdata.ClientStatus = 10; }  //Normal exit

    // Recomputed every run in whole days, since FirstUsedDate is stored without time. First use on
    // the 1st and today the 15th gives 14.
    SOAPdata.NoDaysUsed = (DateTime.Today - (DateTime)SOAPdata.FirstUsedDate).Days;

    // These local checks run after the service call and override whatever status it returned. Only
    // the first failing reason is kept: connection window, then days, then runs. Example:
    // NoDaysAllowedWC 7 and last contact 10 days ago gives 10 > 7, so status 1. Unlike the two
    // limits below, a zero here is not treated as unlimited.
    if ((DateTime.Today - (DateTime)SOAPdata.DateLastConnected).Days > SOAPdata.NoDaysAllowedWC)
        { SOAPdata.ClientStatus = 1; }   //Unable to connect to the RAVDB has exceeded allowed time
        else
        {
            if (SOAPdata.NoDaysUsed > SOAPdata.NoDaysAllowedTR & SOAPdata.NoDaysAllowedTR != 0)
            { SOAPdata.ClientStatus = 2; }  //Number of days can run exceeded
            else
            {
                if (SOAPdata.NoRunsUsed > SOAPdata.NoRunsAllowed & SOAPdata.NoRunsAllowed != 0)
                { SOAPdata.ClientStatus = 3; } //Number of runs exceeded
            }
        }
  
    //Test for deferred activation or deactivation that may have been returned from the DB...
    if (((DateTime)SOAPdata.ActionDate).Date > DateTime.Today.Date)
    {
        if (SOAPdata.KeepRunning == false) //User can NOT continue to run...
        {
            SOAPdata.ClientStatus = 9;
        }
    }
    else
    {
        if (SOAPdata.DeferredLevel != "99999" & SOAPdata.DeferredLevel != null)  //switch from deferred access to normal access
        {
            SOAPdata.AccessLevel = SOAPdata.DeferredLevel;
        }
    }
    
  //If no LastErrorMessage override it, based upon the access level
    switch (SOAPdata.ClientStatus)
    {
        case 0:
            if (SOAPdata.AccessLevel == "00000")  //make sure there is an error message if status is 0 but AL isn't
            {
                SOAPdata.LastErrorMessage = "Package access has been denied. No further information available.";
            }
            break;
        case 1:
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "Package could not be validated within the last " +
                SOAPdata.NoDaysAllowedWC.ToString() + " days...";
            break;
        case 2:
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "Run limitation of " + SOAPdata.NoDaysAllowedTR.ToString() + " days has elapsed...";
            break;
        case 3:
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "Run limitation of " + SOAPdata.NoRunsAllowed.ToString() + " runs has been exceeded...";
            break;
        case 4:
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "Number of permitted workstations would be exceeded...";
            break;
        case 5:
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "The RAV SAF file is corrupted or inaccessible...";
            break;
        case 6:     //this is the status for NON refresh error
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "The RAV local profile could not be refreshed. Check your Internet connection.";
            break;//Up to this point in time we have no communication.... 
        case 7:     //No RUNS has been specified - is a first install, so need to connect to validate
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "For initial install run of the package, an Internet connection MUST be available.";
            break;
        case 8:     //No comms to RAV, but no runs used; ultimately a WS error, should have terminated already
            SOAPdata.AccessLevel = "00000";
            // The text is built after AccessLevel is set, so SQLSTATE shows "00000" and Meaning
            // shows the exception message stored in the catch block.
            SOAPdata.LastErrorMessage = "A RAVDB problem (or web service failure, other than unable to connect) was" +
                " encountered during Package Validation..." + "\n" + "SQLSTATE=" + SOAPdata.AccessLevel + 
                "; Meaning=" + SOAPdata.LastErrorMessage;
            break;
        case 9:     //RAV admin deferred activation
            SOAPdata.AccessLevel = "00000";
            SOAPdata.LastErrorMessage = "Package is de-activated until " + SOAPdata.ActionDate;
            break;

        default:    //RAV Engine is no longer supporting access denied, covered that with ClientStatus -> 0
            break;
    }

    if ((SOAPdata.AccessLevel == null) | (SOAPdata.AccessLevel == ""))  //Pays attention to client status, may override the AL
    { AccessLevel = "00000"; }
    else
    {
        AccessLevel = SOAPdata.AccessLevel;
    }
    //Update the profile settings per the access level in play
    switch (SOAPdata.AccessLevel.Substring(0,5) )
    {
        case "00000":
            //Settings already updated during SOAPdata above, just pass it out now
            RAVSaveSettings();
            break;
        case "00001":
        //We fall thru to the profile saving.... which will pass new values out to any application that uses them... the compiled .exe can decide what to do (eg revert to demo. etc)
            RAVSaveSettings();
            break;
        case "00002":
            RAVSaveSettings();
            break;
        case "00003":
            RAVSaveSettings();
            break;
        case "00004":
            RAVSaveSettings();
            break;
        case "00005":
            RAVSaveSettings();
            break;
    
    }
    //finally output the messages for the calling 3rd party SCADA software to pick up
    LastErrorMessage = SOAPdata.LastErrorMessage;

    //Thus we have generated as best as possible the conditions for a reasonable web service call and status update
    //locally.  Where there are any doubts, then the local profile will be set to "00000" Access Level.
    //Only if conditions are right will the package be defined as having a higher access level
        //than a demo.

    ws = null;

}


bool getPropertyID()
{
    LastErrorMessage = "";

    // e.g. package " PK1 " gives the SAF file RAVSAF-PK1.XML in the SAF folder.
    XMLFile = PathToSAFData + Path.DirectorySeparatorChar + "RAVSAF-" + PackageID.Trim() + ".XML";
    if (!File.Exists(XMLFile))
    {
       PropertyID = 0;
        LastErrorMessage = "There is no Software Activation File installed.";
        return false;
    }
    else    //File exists
    {
        //Decrypt to this..
        //Temporary filename @ tmpFile
        bool tryloop = true;
        DateTime endLimit = DateTime.Now;
        String tmpFile = PathToSAFData + Path.DirectorySeparatorChar + "RAVSAF-" + PackageID.Trim() + ".DEC";
        // Decrypt is retried until the .DEC file exists or 5 seconds have passed. An existing .DEC
        // file ends the loop at once and is read as it is, which is why it is deleted after
        // reading.
        while (!File.Exists(tmpFile) & tryloop == true)
        {
            try
            { RAVDesk.Decrypt(XMLFile, tmpFile, "ENCRYPTION_PASSWORD_PLACEHOLDER"); }
            catch(Exception ex)
            {
                if (DateTime.Now > endLimit.AddSeconds(5))
                {
                    tryloop = false;
                    PropertyID = 0;
                    return false;
                }
            }
        }
       
        XmlTextReader xr = new XmlTextReader(tmpFile);
        while( xr.Read() )
        {
            xr.MoveToContent();
            switch(xr.Name)
            {
                case "PropertyID":
                    PropertyID = xr.ReadElementContentAsInt();
                break;
                case "PropertyName":
                    PropertyName = xr.ReadString();
                    break;
                case "WebServiceURL":
                    // The file holds a base address; the .asmx name is appended, so base B becomes
                    // B/RAVWebService.asmx.
                    WSURL = xr.ReadString() + @"/RAVWebService.asmx";
                    WebServiceURL = WSURL;
                    break;
            }
        }
        xr.Close();
        File.Delete(tmpFile);

        //2010-06-01 Command line override for network paths for clients.
        if (PropertyName.Substring(0, 2) == "\\\\")
        {
            // A PropertyName starting with two backslashes is a network folder followed by "using
            // ". The text before "using " is the folder, e.g. "\\srv\share using X" gives
            // "\\srv\share". PropertyName must contain "using ", otherwise IndexOf gives -1 and
            // Substring throws.
            int i = PropertyName.IndexOf("using ");
            // TrimEnd with an empty array removes trailing whitespace, dropping the space before
            // "using ".
            tmpFile = PropertyName.Substring(0, i).TrimEnd(new char[0]) + @"\RAVSAF-" + PackageID.Trim() + ".DEC";
            XMLFile = PropertyName.Substring(0, i) + @"\RAVSAF-" + PackageID.Trim() + ".XML";

            tryloop = true;

            while (!File.Exists(tmpFile) & tryloop == true)
            {
                try
                { RAVDesk.Decrypt(XMLFile, tmpFile, "ENCRYPTION_PASSWORD_PLACEHOLDER"); }
                catch(Exception ex)
                {
                    // endLimit is not reset, so the 7 seconds count from the start of the first
                    // decryption loop.
                    if (DateTime.Now > endLimit.AddSeconds(7))
                    {
                        tryloop = false;
                        PropertyID = 0;
                        LastErrorMessage = "Virtual Machine is running on an Unauthorised Host.";
                        return false;
                    }
                }
            }

            xr = new XmlTextReader(tmpFile);
            while (xr.Read())
            {
                xr.MoveToContent();
                switch (xr.Name)
                {
                    case "PropertyID":
                        PropertyID = xr.ReadElementContentAsInt();
                        break;
                    case "PropertyName":
                        PropertyName = xr.ReadString();
                        break;
                    case "WebServiceURL":
                        // Only WSURL is updated here. WebServiceURL keeps the first file's value,
                        // and callers prefer WebServiceURL.
                        WSURL = xr.ReadString() + @"/RAVWebService.asmx";
                        break;
                }
            }
            xr.Close();
            File.Delete(tmpFile);
        }
        //End of override

        return true;
    }   //PropertyID obtained
            
}   //eof

int checkRAVDESKTOPCOM()
{
    //Get the full path to the RAVDESKTOPUI.DLL component from registry
    String codepath = "";
    RegistryKey rk = Registry.ClassesRoot;

    //following is relative to RAVComponents Lib path, but it has be moved to ComComponents (aka ProgID...)
    rk = rk.OpenSubKey(@"RAVDesk.RAVDesk.1\CLSID", false);
    // The ProgId's CLSID default value is the class GUID used for the InprocServer32 lookup. Both
    // registry keys must exist, or OpenSubKey returns null.
    codepath = rk.GetValue("").ToString();

    if (codepath == null | codepath == "")
    { return 1; }

    rk = Registry.ClassesRoot;
    rk = rk.OpenSubKey(@"CLSID\" + codepath.Trim() + @"\InprocServer32", false);
    XMLFile = rk.GetValue("codebase").ToString();
    XMLFile = XMLFile.Substring(8, XMLFile.Length - 8);
    if (!File.Exists(XMLFile)) { return 2; }    //exists in Registry but RAVDESKTOP is missing
    else
    {
        //Add path to RAVData
        PathToRAVData = Directory.GetParent(XMLFile).ToString();

    }

    return 0;   //Found; OK
}

// FUNCTION: This sub gets the latest from the Web Service, overriding any current profile settings.
public bool RefreshConfig(String PackID)
{

    PackageID = PackageID ?? PackID ?? "unknown";

    initializeSOAPdata(ref SOAPdata);

    //Obtain current SAF File contents
    isOK = getPropertyID();
    if (isOK == false)
    {
        ClientStatus = 5;   //Corrupted SAF file error
        SOAPdata.ClientStatus = 5;
        AccessLevel = "00000";
        SOAPdata.AccessLevel = AccessLevel;
        LastErrorMessage = "SAF File was not found, was corrupted, or could not be read. Validation has failed. Access Denied.";
        SOAPdata.LastErrorMessage = LastErrorMessage;
        SOAPdata.PackageID = PackageID;
        SOAPdata.PropertyID = PropertyID;
        
        //Update profile settings
        RAVSaveSettings();
        return false;
    }

    ClientStatus = 0;
    SOAPdata.ClientStatus = 0;
    ws.Url = WebServiceURL ?? WSURL;

    //This function just connects to the WS and immediately gets the latest server profile
    //return update for this package, and overwrites the profile here with it
    int chkos = 0;
    chkos = checkProfileAndCOMreg();
    if (chkos > 1)
    {
        RAVSaveSettings();
        return false;  //Local Profile not found, or RAV Engine isn't properly registered. KILL ALL.
    }

    // ...and this will retrieve the local settings if present to show that were still pointing to the same machine...
    if (chkos == 0)
    {
        XMLFile = filename;
        isOK = LoadProperties(XMLFile);
        //At this point the local profile should be OK and we have updated SOAPdata
        if (isOK == false)
        {
            SOAPdata.MachineName = Environment.MachineName;
            SOAPdata.MachineNo = 0;
        }
    }
    else
    {
        SOAPdata.MachineName = Environment.MachineName;
        SOAPdata.MachineNo = 0;
    }

    SOAPdata.PackageID = PackageID;
    SOAPdata.PropertyID = PropertyID;

    //Call the Web Service and just refresh the profile - overwrites other changes!
    ws.Timeout = -1;
    // The refreshed block replaces SOAPdata entirely and is not written to disk here; RAV saves it
    // after a true return. Exceptions from this call are not caught here and reach the caller.
    SOAPdata = ws.immediateRefresh(SOAPdata);

    setCOMProperties(SOAPdata);  //Set client-side properties - these are passed to GARROZO...

    return true;

}


public int deleteLocalConfig(String PackageID)
{
    // Called only to set PathToRAVData; its result is not used. Returns 0 if the file was deleted
    // or absent, 1 if deletion failed.
    checkRAVDESKTOPCOM();

    XMLFile = PathToRAVData + Path.DirectorySeparatorChar + PackageID.Trim() + currProfile;
    if (!File.Exists(XMLFile)) { return 0; }
    try
    { File.Delete(XMLFile); }
    catch (Exception ex)
    { return 1; }

    return 0;
}   //eof

/////////////////////////////////////////////////
// Routine 2: Read local prefs _ for global use

//SUB: Sets module variables with current local settings (prefs).  It enables check for Browsing mode
//enabling the package to start...

    public bool LoadProperties(String XMLFile)
    {

        loadingProperties = true;

        if (!File.Exists(XMLFile))
        {
            loadingProperties = false;
            return false;
        }

        // The replacement is case-sensitive; "CurrProf.XML" becomes "CurrProf.DEC".
        String tmpFile = Regex.Replace(XMLFile, @"\.XML", @".DEC");

        XmlTextReader xr = new XmlTextReader(XMLFile);

        try
        {
            // Reading the first node decides the format. A plain XML profile is read directly. An
            // encrypted one fails to parse and is decrypted first. Both are accepted because
            // RAVSaveSettings can leave the profile unencrypted.
            xr.Read();
        }
        catch
        {
            xr.Close();
            bool tryloop = true;
            DateTime endLimit = DateTime.Now;

            while (!File.Exists(tmpFile) & tryloop == true)
            {
                try
                { RAVDesk.Decrypt(XMLFile, tmpFile, "ENCRYPTION_PASSWORD_PLACEHOLDER"); }
                catch (Exception ex)
                {
                    // Same retry rule as the SAF file, with an 8-second limit.
                    if (DateTime.Now > endLimit.AddSeconds(8))
                    {
                        tryloop = false;
                        return false;
                    }
                }
            }
            xr = new XmlTextReader(tmpFile);
        }

        while (xr.Read())
        {
            xr.MoveToContent();
            switch (xr.Name)
            {
                case "PackageID":
                    PackageID = xr.ReadString();
                    SOAPdata.PackageID = PackageID; //2010-12-22 Package replication by copying/renaming files in install folder wasn't detected...
                    break;
                case "PropertyID":
                    SOAPdata.PropertyID = xr.ReadElementContentAsInt();
                    break;
                case "MachineNo":
                    SOAPdata.MachineNo = xr.ReadElementContentAsInt();
                    break;
                case "LastIPUsed":
                    SOAPdata.LastIPUsed = xr.ReadString();
                    break;
                case "LimitMachines":
                    SOAPdata.LimitMachines = xr.ReadElementContentAsInt();
                    break;
                case "InstallDate":
                    // Dates are written with the current culture's ToString, and
                    // Convert.ToDateTime parses with the current culture, so both must run under
                    // the same culture.
                    SOAPdata.InstallDate = Convert.ToDateTime(xr.ReadString());
                    break;
                case "FirstUsedDate":
                    SOAPdata.FirstUsedDate = Convert.ToDateTime(xr.ReadString());
                    break;
                case "ActionDate":
                    SOAPdata.ActionDate = Convert.ToDateTime(xr.ReadString());
                    break;
                case "DateLastConnected":
                    SOAPdata.DateLastConnected = Convert.ToDateTime(xr.ReadString());
                    break;
                case "AccessLevel":
                    SOAPdata.AccessLevel = xr.ReadString();
                    AccessLevel = SOAPdata.AccessLevel;
                    break;
                case "NoDaysAllowedWC":
                    SOAPdata.NoDaysAllowedWC = xr.ReadElementContentAsInt();
                    break;
                case "NoDaysAllowedTR":
                    SOAPdata.NoDaysAllowedTR = xr.ReadElementContentAsInt();
                    break;
                case "NoRunsAllowed":
                    SOAPdata.NoRunsAllowed = xr.ReadElementContentAsInt();
                    break;
                case "NoDaysUsed":
                    SOAPdata.NoDaysUsed = xr.ReadElementContentAsInt();
                    break;
                case "NoRunsUsed":
                    SOAPdata.NoRunsUsed = xr.ReadElementContentAsInt();
                    break;
                case "Ownership":
                    SOAPdata.Ownership = xr.ReadElementContentAsInt();
                    break;
                case "DeferredLevel":   //This is the mechanism for a soft local installation failure
                    SOAPdata.DeferredLevel = xr.ReadString();
                    break;
                case "KeepRunning":   //This is the mechanism for ending the package if not re-activated before the re-connect date
                    // Convert.ToBoolean accepts the "True"/"False" text that bool.ToString writes,
                    // in any case.
                    SOAPdata.KeepRunning = Convert.ToBoolean(xr.ReadString());
                    break;
            }
        }

        SOAPdata.MachineName = Environment.MachineName;  //Needs updating when LP executed for comparison at web service

        loadingProperties = false;

        xr.Close();
        // File.Delete does not throw when no .DEC file was made for a plain profile.
        File.Delete(tmpFile);

        setCOMProperties(SOAPdata);  //Property access is only from LocalProperties

        return true;
    }


        void setCOMProperties(RAVDesktop.RAVWS.datablock SOAPdata)
        {
            PackageID = SOAPdata.PackageID;
            PropertyID = SOAPdata.PropertyID;
            // These casts need MachineNo and LimitMachines non-null; initializeSOAPdata fills them
            // first.
            MachineNo = (int)SOAPdata.MachineNo;
            MachineName = SOAPdata.MachineName;
            LastIPUsed = SOAPdata.LastIPUsed;
            LimitMachines = (int)SOAPdata.LimitMachines;
            InstallDate = SOAPdata.InstallDate ?? DateTime.Today;
            FirstUsedDate = SOAPdata.FirstUsedDate ?? DateTime.Today;
            ActionDate = SOAPdata.ActionDate ?? DateTime.Today;
            DateLastConnected = SOAPdata.DateLastConnected ?? DateTime.Today;
            AccessLevel = SOAPdata.AccessLevel ?? "00000";
            NoDaysAllowedWC = SOAPdata.NoDaysAllowedWC ?? 0;
            NoDaysAllowedTR = SOAPdata.NoDaysAllowedTR ?? 0;
            NoRunsAllowed = SOAPdata.NoRunsAllowed ?? 0;
            NoDaysUsed = SOAPdata.NoDaysUsed ?? 0;
            NoRunsUsed = SOAPdata.NoRunsUsed ?? 0;
            ClientStatus = SOAPdata.ClientStatus ?? 0;
            Ownership = SOAPdata.Ownership ?? 0;
            // "99999" is the no-deferred-level sentinel that RAV tests for.
            DeferredLevel = SOAPdata.DeferredLevel ?? "99999";
            // A null KeepRunning gives an empty string from ToString, not null, so it is stored as
            // "".
            KeepRunning = SOAPdata.KeepRunning.ToString() ?? "true";
            LastErrorMessage = SOAPdata.LastErrorMessage ?? "OK";
        }

// SUB: Saves all values to the local data block and updates the local profile appropriately.
    
public void RAVSaveSettings()    //This is the main sub for this engine and writes the data to the local profile
{

    XMLFile = PathToRAVData + Path.DirectorySeparatorChar + PackageID.Trim() + currProfile;

    // The per-package folder must exist before XmlWriter.Create opens the file.
    if (!Directory.Exists(PathToRAVData + Path.DirectorySeparatorChar + PackageID.Trim()))
    { Directory.CreateDirectory(PathToRAVData + Path.DirectorySeparatorChar + PackageID.Trim()); }

    XmlWriterSettings mySettings = new XmlWriterSettings();
    mySettings.Indent = true;
    mySettings.IndentChars = "    ";
    using (XmlWriter mywriter = XmlWriter.Create(XMLFile, mySettings))
    {
        mywriter.WriteStartElement("RAVsettings");
    
        mywriter.WriteElementString("PackageID", SOAPdata.PackageID);
        // D5 pads, e.g. 42 becomes "00042"; ReadElementContentAsInt reads it back as 42.
        mywriter.WriteElementString("PropertyID", SOAPdata.PropertyID.ToString("D5"));
        mywriter.WriteElementString("MachineNo", SOAPdata.MachineNo.ToString());
        mywriter.WriteElementString("MachineName", SOAPdata.MachineName.ToString());
        mywriter.WriteElementString("LastIPUsed", SOAPdata.LastIPUsed.ToString());
        mywriter.WriteElementString("LimitMachines", SOAPdata.LimitMachines.ToString());
        mywriter.WriteElementString("InstallDate", SOAPdata.InstallDate.ToString());
        mywriter.WriteElementString("FirstUsedDate", SOAPdata.FirstUsedDate.ToString());
        mywriter.WriteElementString("ActionDate", SOAPdata.ActionDate.ToString());
        mywriter.WriteElementString("DateLastConnected", SOAPdata.DateLastConnected.ToString());
        // The AccessLevel property is written rather than SOAPdata's, so the level settled in RAV,
        // with its "00000" fallback, is what persists. ClientStatus and LastErrorMessage are not
        // stored.
        mywriter.WriteElementString("AccessLevel", AccessLevel);
        mywriter.WriteElementString("NoDaysAllowedWC", SOAPdata.NoDaysAllowedWC.ToString());
        mywriter.WriteElementString("NoDaysAllowedTR", SOAPdata.NoDaysAllowedTR.ToString());
        mywriter.WriteElementString("NoRunsAllowed", SOAPdata.NoRunsAllowed.ToString());
        mywriter.WriteElementString("NoDaysUsed", SOAPdata.NoDaysUsed.ToString());
        mywriter.WriteElementString("NoRunsUsed", SOAPdata.NoRunsUsed.ToString());
        mywriter.WriteElementString("Ownership", SOAPdata.Ownership.ToString());
        mywriter.WriteElementString("DeferredLevel", SOAPdata.DeferredLevel);
        mywriter.WriteElementString("KeepRunning", SOAPdata.KeepRunning.ToString());

        mywriter.WriteEndElement();
        mywriter.Flush();
        mywriter.Close();
    }

        //Encrypt this now to prevent cloning/replication of the package.
            bool tryloop = true;
            DateTime endLimit = DateTime.Now;
            String tmpFile = Regex.Replace(XMLFile, @"\.XML", @".ENC");   //temporary file until we replace the actual file

            // If a leftover .ENC cannot be removed, the plain profile stays in place and event 100
            // is logged. LoadProperties still reads it as plain XML.
            try
            {
                if (File.Exists(tmpFile))
                { File.Delete(tmpFile); }
            }
            catch(Exception delX)
            {
                String logMessage = "It was not possible to delete the encrypted RAV local profile so it could be replaced." + "\n" +
                                   "Proceeding with unencrypted profile." + "\n" + delX.Message;
                int logMsgNumber = 100;
                logit(logMessage, logMsgNumber);
                
                setCOMProperties(SOAPdata);
                return;
            }

            // Encrypt is retried until the .ENC file exists or 10 seconds have passed. On timeout
            // the plain profile is kept.
            while (!File.Exists(tmpFile) & tryloop == true)  //check that we don't have net or local access problems...
            {
                try
                { RAVDesk.Encrypt(XMLFile, tmpFile, "ENCRYPTION_PASSWORD_PLACEHOLDER"); }
                catch(Exception ex)
                {
                    if (DateTime.Now > endLimit.AddSeconds(10))     // can now specify up to 10 seconds it will try for
                    {
                        setCOMProperties(SOAPdata);
                        return;
                    }
                }
            }

            //at this point we have hopefully written the encrypted file so copy it onto the file and remove temp file
            try
            {
                // File.Replace moves the .ENC contents onto the profile with no backup, so the
                // following Delete finds nothing. A failure leaves the plain profile.
                File.Replace(tmpFile, XMLFile, null);
                File.Delete(tmpFile);
            }
            catch
            {  }

    // Every exit path refreshes the public properties so callers see what was saved.
    setCOMProperties(SOAPdata);
    return;
}   //eof


// SUB: 
// This initializes the items in the data structure the first
// time a package uses the component.

void initializeSOAPdata(ref RAVDesktop.RAVWS.datablock SOAPdata) 
    {
        // Only null fields are filled, so calling this again keeps loaded or returned values.
        if (SOAPdata.PackageID == null) { SOAPdata.PackageID = "INVALID"; }
        if (SOAPdata.PropertyID == null) { SOAPdata.PropertyID = 0; }
        if (SOAPdata.MachineNo == null) { SOAPdata.MachineNo = 0; }
        if (SOAPdata.MachineName == null) { SOAPdata.MachineName = Environment.MachineName; }
        if (SOAPdata.LastIPUsed == null) { SOAPdata.LastIPUsed = "unknown"; }
        if (SOAPdata.LimitMachines == null) { SOAPdata.LimitMachines = 0; }
        if (SOAPdata.InstallDate == null) { SOAPdata.InstallDate = DateTime.Now; }
        if (SOAPdata.FirstUsedDate == null) { SOAPdata.FirstUsedDate = DateTime.Now; }
        if (SOAPdata.ActionDate == null) { SOAPdata.ActionDate = DateTime.Now; }
        // A fresh block looks connected today; for a new machine, RAV still calls the service
        // through forcedActivation.
        if (SOAPdata.DateLastConnected == null) { SOAPdata.DateLastConnected = DateTime.Now; }
        if (SOAPdata.AccessLevel == null) { SOAPdata.AccessLevel = "00000"; }
        if (SOAPdata.NoDaysAllowedWC == null) { SOAPdata.NoDaysAllowedWC = 0; }
        if (SOAPdata.NoDaysAllowedTR == null) { SOAPdata.NoDaysAllowedTR = 0; }
        if (SOAPdata.NoRunsAllowed == null) { SOAPdata.NoRunsAllowed = 0; }
        if (SOAPdata.NoDaysUsed == null) { SOAPdata.NoDaysUsed = 0; }
        if (SOAPdata.NoRunsUsed == null) { SOAPdata.NoRunsUsed = 0; }
        if (SOAPdata.ClientStatus == null) { SOAPdata.ClientStatus = 0; }
        if (SOAPdata.Ownership == null) { SOAPdata.Ownership = 0; }
        // This default differs from the "99999" sentinel, so an unset deferred level ends up
        // applied as "00000".
        if (SOAPdata.DeferredLevel == null) { SOAPdata.DeferredLevel = "00000"; }
        if (SOAPdata.KeepRunning == null) { SOAPdata.KeepRunning = true; }
        if (SOAPdata.LastErrorMessage == null) { SOAPdata.LastErrorMessage = "NO MESSAGE"; }
    }
    //SUB: logit
    //Description: Will log to the event viewer
    void logit(String logMessage, int logMsgNumber)
    {
        String sourceName = "GARROZO RAV Desktop";
        
        String logName = "Application";

        // Creating an event source needs administrative rights, and SourceExists can throw without
        // them because it searches every log.
        if (!EventLog.SourceExists(sourceName))
        {
            EventLog.CreateEventSource(sourceName, logName);
        }

        //That should be enough to write to the event log with write permissions from console app
        EventLog.WriteEntry(sourceName, logMessage, EventLogEntryType.Warning, logMsgNumber);
    }


// FUNCTION: Check if there is a profile, otherwise log error.
// Check if there is a local profile, check for MachineNo=0, update config
// Then do the ClientStatus checks as necessary

    int checkProfileAndCOMreg()
    {
        SOAPdata.PackageID = PackageID;
        SOAPdata.PropertyID = PropertyID;

        int lpOK = checkLocalProfileExists();

        // Both registration failures map to 2, a missing profile maps to 1, and a found profile
        // maps to 0.
        switch (lpOK)
        {
            case 1: //RAVDESKTOP.DLL composant not registered as COM  //should be "other than 0" to catch too
                ClientStatus = 6;
                SOAPdata.ClientStatus = 6;
                AccessLevel = "00000";
                SOAPdata.AccessLevel = AccessLevel;
                LastErrorMessage = "Local Profile not accessible because RAVDESKTOP component is NOT Registered or is missing. Validation has failed. Access Denied.";
                SOAPdata.LastErrorMessage = LastErrorMessage;
                return 2;
            case 2: //Couldn't access profile (not regd?)
                ClientStatus = 6;
                SOAPdata.ClientStatus = 6;
                AccessLevel = "00000";
                SOAPdata.AccessLevel = AccessLevel;
                LastErrorMessage = "Local Profile not accessible because RAVDESKTOP component is NOT Registered as COM. Validation has failed. Access Denied.";
                SOAPdata.LastErrorMessage = LastErrorMessage;
                return 2;
            case 3: //file not there, so it's a warning, but process continues
                return 1;
            case 0: //file is there, so get local profile to see what to do
                return 0;
            default:
                return 3;
        }
      
    }

    //END of sub checkProfileAndCOMreg
    // Return 0 - Profile OK; Started by exe and not RAVXP
    // Return 1 - file missing from path
    // Return 2 - ProgID/Clsid entry required, and entry is missing (for Profile)
    int checkLocalProfileExists()
    {
        int chkos = 0;
        // A return of 2 (DLL file missing) falls through. File.Exists on the DLL path then fails
        // and 1 is returned.
        chkos = checkRAVDESKTOPCOM();
        if (chkos == 1)
        { return 2; }    //Exists in registry but RAVDESKTOPUI.DLL itself is missing: fail regsrv32 somehow

        // XMLFile here is the DLL path left by checkRAVDESKTOPCOM. The profile folder is taken
        // from its parent.
        if (File.Exists(XMLFile))
        {
            PathToRAVData = Directory.GetParent(XMLFile).ToString(); //Missing path, define it.
            // e.g. DLL folder D and package PK1 give D\PK1\CurrProf.XML.
            filename = PathToRAVData + Path.DirectorySeparatorChar + PackageID.Trim() + currProfile;

            if (File.Exists(filename))
            {
                return 0;
            }   //local profile found, return val 0
            else
            { return 3; } //Not found
        }
        else
        { return 1; }   //COM Exists but component - RAVDESK.DLL missing in assigned dir



    }   //eof

    // FUNCTION: Updates counter on config
    //           See SOAPdataupdate for clientStatus codes.
    public int updateRunsUsed(int count)
    {
        
        initializeSOAPdata(ref SOAPdata);
        int chkos = 0;
        chkos = checkProfileAndCOMreg();    //to check whether package copied where PkgID is different
        
        // 1, 2 or 3 come straight from checkProfileAndCOMreg, 11 means the profile could not be
        // loaded, and 10 means success.
        if (chkos != 0)
        {
            return chkos;   //Doesn't match config (use of copied package?)
        }

        chkos = 10;   //Normal exit

        //First load current settings values
        XMLFile = filename;
        isOK = LoadProperties(XMLFile);
        if (isOK == false)
        {
            return 11;
        }

        //if it passes OK we go ahead and update the count and save...
        SOAPdata.NoRunsUsed = count;

        // count replaces NoRunsUsed rather than adding to it, e.g. 4 stores 4.
        RAVSaveSettings();

        setCOMProperties(SOAPdata);  //Property access is only from COM init, not RAVXP
        return chkos;
    }   //eof

// FUNCTION: This sub encrypts an incoming file using the password
    
    public static void Encrypt(string fileIn, string fileOut, string Password)
    {

        //EncDecFile
        System.IO.FileStream fsIn = new System.IO.FileStream(fileIn, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        // OpenOrCreate does not truncate. Shown callers call this only when fileOut does not
        // exist.
        System.IO.FileStream fsOut = new System.IO.FileStream(fileOut, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);

            // The key (32 bytes) and then the IV (16 bytes) are drawn in sequence from one
            // derivation. Decrypt must use the same password, salt and order, or the output will
            // not match.
            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password,
            new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Salt placeholder

            // Rijndael.Create defaults to a 128-bit block with CBC and PKCS7 padding, so a 16-byte
            // IV fits and a 32-byte key gives AES-256.
            System.Security.Cryptography.Rijndael rnd = System.Security.Cryptography.Rijndael.Create();
            rnd.Key = pdb.GetBytes(32);
            rnd.IV = pdb.GetBytes(16);
        System.Security.Cryptography.CryptoStream encStream = new System.Security.Cryptography.CryptoStream(fsOut, rnd.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;
        do
        {
            bytesRead = fsIn.Read(buffer, 0, bufferLen);
            encStream.Write(buffer, 0, bytesRead);
        } while (bytesRead != 0);

        // Closing the CryptoStream writes the final padded block and closes fsOut as well.
        encStream.Close();
        fsIn.Close();

    }


// FUNCTION: This sub decrypts an incoming file using the password
    public static void Decrypt(string fileIn, string fileOut, string Password)
    {

        //EncDecFile
        System.IO.FileStream fsIn = new System.IO.FileStream(fileIn, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        // OpenOrCreate does not truncate. Shown callers call this only when fileOut does not
        // exist.
        System.IO.FileStream fsOut = new System.IO.FileStream(fileOut, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);

            System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(Password,
            new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Salt placeholder

            System.Security.Cryptography.Rijndael rnd = System.Security.Cryptography.Rijndael.Create();
            rnd.Key = pdb.GetBytes(32);
            rnd.IV = pdb.GetBytes(16);
        
        System.Security.Cryptography.CryptoStream decStream = new System.Security.Cryptography.CryptoStream(fsOut, rnd.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;
        do
        {
            bytesRead = fsIn.Read(buffer, 0, bufferLen);
            decStream.Write(buffer, 0, bytesRead);
        } while (bytesRead != 0);

        // The final block's padding is checked on Close, so a wrong password or damaged input
        // throws here.
        decStream.Close();
        fsIn.Close();

    }


   }   //Close Class



}   //close namespace				//CLOSE NAMESPACE////////////////////////////////////////
