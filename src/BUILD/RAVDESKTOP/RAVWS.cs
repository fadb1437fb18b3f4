using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace RAVDesktop.RAVWS
{
    //CLASS: SOAP client of the vendor's RAV web service (RAVWebService.asmx), document/literal.
    //RAV sets Url from the SAF's WebServiceURL.
    [WebServiceBinding(Name = "RAVWebServiceSoap", Namespace = "http://tempuri.org/")]
    public class RAVWebService : SoapHttpClientProtocol
    {
        //FUNCTION: Validates the package; returns the datablock with the status the RAVDB holds.
        [SoapDocumentMethod("http://tempuri.org/checkClientStatus", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public datablock checkClientStatus(datablock SOAPdata)
        {
            return (datablock)Invoke("checkClientStatus", new object[] { SOAPdata })[0];
        }

        //FUNCTION: Returns the RAVDB's current profile for the package, overriding the local one.
        [SoapDocumentMethod("http://tempuri.org/immediateRefresh", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public datablock immediateRefresh(datablock SOAPdata)
        {
            return (datablock)Invoke("immediateRefresh", new object[] { SOAPdata })[0];
        }
    }

    //CLASS: The settings sent to and from the web service; a null goes over the wire as nil.
    [XmlType(Namespace = "http://tempuri.org/")]
    public class datablock
    {
        public String PackageID;
        public int PropertyID;
        [XmlElement(IsNullable = true)] public int? MachineNo;
        public String MachineName;
        public String LastIPUsed;
        [XmlElement(IsNullable = true)] public int? LimitMachines;
        [XmlElement(IsNullable = true)] public DateTime? InstallDate;
        [XmlElement(IsNullable = true)] public DateTime? FirstUsedDate;
        [XmlElement(IsNullable = true)] public DateTime? ActionDate;
        [XmlElement(IsNullable = true)] public DateTime? DateLastConnected;
        public String AccessLevel;
        [XmlElement(IsNullable = true)] public int? NoDaysAllowedWC;
        [XmlElement(IsNullable = true)] public int? NoDaysAllowedTR;
        [XmlElement(IsNullable = true)] public int? NoRunsAllowed;
        [XmlElement(IsNullable = true)] public int? NoDaysUsed;
        [XmlElement(IsNullable = true)] public int? NoRunsUsed;
        [XmlElement(IsNullable = true)] public int? ClientStatus;
        [XmlElement(IsNullable = true)] public int? Ownership;
        public String DeferredLevel;
        [XmlElement(IsNullable = true)] public bool? KeepRunning;
        public String LastErrorMessage;
    }
}
