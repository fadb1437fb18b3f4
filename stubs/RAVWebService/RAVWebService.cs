//STAND-IN: This stands in for the vendor's RAV web service (RAVWebService.asmx), which can't be had here.
//It always refuses: it answers checkClientStatus and immediateRefresh with the datablock it received,
//AccessLevel and DeferredLevel set to "00000". It never grants a level and never assigns a MachineNo.
//Start: mono RAVWebService.exe http://127.0.0.1:8799/
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace RAVDesktop
{
    class RAVWebService
    {
        static void Main(String[] args)
        {
            String ns = "http://tempuri.org/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("RAVWebService stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XmlDocument soap = new XmlDocument();
                soap.Load(context.Request.InputStream);

                //Body > method (checkClientStatus or immediateRefresh) > datablock
                XmlElement method = (XmlElement)soap.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                XmlElement block = (XmlElement)method.FirstChild;
                foreach (String level in new String[] { "AccessLevel", "DeferredLevel" })
                {
                    XmlElement element = block[level, ns] ?? (XmlElement)block.AppendChild(soap.CreateElement(level, ns));
                    element.InnerText = "00000";
                }

                //Answer with the method's response: <methodResponse><methodResult>datablock</methodResult></methodResponse>
                XmlElement result = soap.CreateElement(method.LocalName + "Result", ns);
                while (block.HasChildNodes) { result.AppendChild(block.FirstChild); }
                XmlElement response = soap.CreateElement(method.LocalName + "Response", ns);
                response.AppendChild(result);
                method.ParentNode.ReplaceChild(response, method);

                byte[] answer = new UTF8Encoding(false).GetBytes(soap.OuterXml);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                Console.WriteLine(method.LocalName + " for " + result["PackageID", ns]?.InnerText + ": refused, AccessLevel 00000");
            }
        }
    }
}
