/*
 * Declares the settings a host reads after calling RAV on a RAVDesk, as the example does through
 * this interface. Most of them mirror the datablock fields exchanged with the web service by name,
 * but here as non-nullable values.
 */
using System;

namespace RAVDesktop
{
    //INTERFACE: The properties that a SCADA package reads and sets on RAVDesk.RAVDesk.1 through COM.
    public interface _COMProperties
    {
        String PackageID { get; set; }
        int PropertyID { get; set; }
        int MachineNo { get; set; }
        String MachineName { get; set; }
        String LastIPUsed { get; set; }
        int LimitMachines { get; set; }
        DateTime InstallDate { get; set; }
        DateTime FirstUsedDate { get; set; }
        DateTime ActionDate { get; set; }
        DateTime DateLastConnected { get; set; }
        String AccessLevel { get; set; }
        int NoDaysAllowedWC { get; set; }
        int NoDaysAllowedTR { get; set; }
        int NoRunsAllowed { get; set; }
        int NoDaysUsed { get; set; }
        int NoRunsUsed { get; set; }
        int ClientStatus { get; set; }
        int Ownership { get; set; }
        String DeferredLevel { get; set; }
        /// <summary>
        /// Typed String here, although datablock carries KeepRunning as bool?.
        /// </summary>
        String KeepRunning { get; set; }
        String LastErrorMessage { get; set; }
        /// <summary>
        /// WebServiceURL, updateCount and the two Remaining counts have no matching datablock
        /// field.
        /// </summary>
        String WebServiceURL { get; set; }
        String updateCount { get; set; }
        int NoDaysRemaining { get; set; }
        int NoRunsRemaining { get; set; }
    }
}
