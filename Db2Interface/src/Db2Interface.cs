/*
 * Talks to the JALROVIK trace services by sending hand-built SOAP POST requests, and passes
 * serial-number links to them through CSV files dropped into an import folder. Every lookup goes
 * through getDataFromJalrovikDb. It builds the envelope, sends it with the Windows credentials of
 * the process, turns error elements in the reply into exceptions and hands back the elements named
 * after the called function. The public lookups then pick child elements out of that result.
 * getSlaveIsnrByMasterIsnr sorts the linked numbers into Velbeza serials, MAC addresses and
 * 13-digit serials using the static regex checks, and isPackage builds on that sort.
 * writeDataToJalrovikDb validates its input with the same checks, writes a uniquely named file
 * under the folder given to the constructor and can poll until that file disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;


namespace Db2_Interface
{
    public class Db2Interface
    {

        /// <summary>
        /// Import folder for the CSV files. It always ends in a backslash, so a file name can be
        /// appended to it directly.
        /// </summary>
        private string pathToEdiProdInPort_;
        public Db2Interface(string paramPathToEdiProdInPort = @"\\fileserver.example\tracedata\edi\PROD_In_Port\")
        {
            // A folder path without a trailing backslash gets one here, so the concatenation in
            // writeDataToJalrovikDb puts the file inside the folder instead of next to it.
            if (!paramPathToEdiProdInPort.EndsWith(@"\"))
            {
                paramPathToEdiProdInPort += @"\";
            }
            pathToEdiProdInPort_ = paramPathToEdiProdInPort;
        }

        /// <summary>
        /// Asks for the numbers linked to a master serial, leaving out external 13-digit serials
        /// whose status is not "I", and sorts each number into the list whose pattern it matches.
        /// Values that match no pattern are dropped. All three out lists are always created, so
        /// callers get empty lists rather than null when nothing is linked.
        /// </summary>
        public void getSlaveIsnrByMasterIsnr(string jalrovikSn, out List<string> velbezaSnrs, 
                                             out List<string> macs, out List<string> jalrovikSnrs)
        {
            IEnumerable<string> rawPackageInfo = getSlaveIsnrByMasterIsnrWithoutExternJalrovikSnr(jalrovikSn);
            velbezaSnrs = new List<string>();
            macs = new List<string>();
            jalrovikSnrs = new List<string>();

            foreach (string snr in rawPackageInfo)
            {
                if (isVelbezaSn(snr))
                {
                    velbezaSnrs.Add(snr);
                }
                if (isMacAddress(snr))
                {
                    macs.Add(snr);
                }
                if (isJalrovikSnr(snr))
                {
                    jalrovikSnrs.Add(snr);
                }
            }
        }

       /// <summary>
       /// Returns the text of every srslis element in the reply, without filtering. The request is
       /// sent when this method is called; only the selection runs lazily when the result is
       /// enumerated.
       /// </summary>
       public IEnumerable<string> getSlaveIsnrByMasterIsnr(string srmais)
        {
            return getDataFromJalrovikDb("http://edi-server.example:50607/traceDataExchange?WSDL",
                                     "http://edi-server.example/traceDataExchange",
                                     "getSlisByMais",
                                     new string[] {"mais"}, 
                                     new string[] {srmais}).DescendantsAndSelf("srslis").Select(el => el.Value);
        }

       /// <summary>
       /// Same request as above, but it walks the rsrList entries so that each srslis can be judged
       /// together with its sibling srslsa.
       /// </summary>
       public IEnumerable<string> getSlaveIsnrByMasterIsnrWithoutExternJalrovikSnr(string srmais)
       {
           return getDataFromJalrovikDb("http://edi-server.example:50607/traceDataExchange?WSDL",
                                    "http://edi-server.example/traceDataExchange",
                                    "getSlisByMais",
                                    new string[] { "mais" },
                                    new string[] { srmais })
                                .DescendantsAndSelf("rsrList")
                                .Where(el => !isJalrovikSnr(el.Descendants("srslis").First().Value)
                                        || (isJalrovikSnr(el.Descendants("srslis").First().Value)
                                            && el.Descendants("srslsa").First().Value == "I"))
                                .Select(el => el.Descendants("srslis").First().Value);
       }

        /// <summary>
        /// Returns the text of each rrpList element in the trace-data reply. The serial is sent
        /// under the parameter name mais.
        /// </summary>
        public IEnumerable<string> getTraceDataByIsnr (string jalrovikSn)
        {
            return getDataFromJalrovikDb("http://edi-server.example:50607/traceDataExchange?WSDL",
                                     "http://edi-server.example/traceDataExchange",
                                     "getTraceDataByIsnr",
                                     new string[] { "mais" },
                                     new string[] { jalrovikSn }).DescendantsAndSelf("rrpList").Select(el => el.Value);
        }

   
        /// <summary>
        /// Splits a 19-character article number by fixed positions: characters 0–14, character 15
        /// and characters 16–18. Input shorter than 19 characters makes Substring throw
        /// ArgumentOutOfRangeException, and anything after position 18 is ignored.
        /// isJalrovikGesamtArtikelnummer checks the matching 15+4 layout.
        /// </summary>
        public static void splitGesamtArtikelNr(string gesamtArtikelnummer, out string artikelnummer, out string anderungsartArtikel, out string betriebArtikel)
        {
            artikelnummer = gesamtArtikelnummer.Substring(0, 15);
            anderungsartArtikel = gesamtArtikelnummer.Substring(15, 1);
            betriebArtikel = gesamtArtikelnummer.Substring(16, 3);
        }

        /// <summary>
        /// Looks up the article, returns the value of its labelPara1 parameter as the PON and
        /// passes labelPara2 out as the device revision. Either one stays null when the reply has
        /// no such parameter.
        /// </summary>
        public string getPonAndDeviceRevision(string gesamtArtikelnummer, string betriebMandant, out string deviceRevision)
        {
            string artikelnummer;
            string anderungsartArtikel;
            string betriebArtikel;
            splitGesamtArtikelNr( gesamtArtikelnummer, out artikelnummer, out anderungsartArtikel, out betriebArtikel);

            IEnumerable<XElement> response = getDataFromJalrovikDb(
                "http://edi-server.example:60708/ProfidDataExchange?WSDL",
                "http://edi-server.example/ProfidDataExchange",
                "getArtikel",
                new string[] { "artn", "aeaa", "btra", "btrm" },
                new string[] { artikelnummer, anderungsartArtikel, betriebArtikel, betriebMandant });

            String pon = null;
            deviceRevision = null;
            // If a label appears more than once, the last occurrence wins, because each match
            // overwrites the earlier value.
            foreach (XElement el in response.DescendantsAndSelf("artikelparameter"))
            {
                if (el.Element("inde").Value.Trim() == "labelPara1")
                {
                    pon = el.Element("wert").Value.Trim();
                }
                if (el.Element("inde").Value.Trim() == "labelPara2")
                {
                    deviceRevision = el.Element("wert").Value.Trim();
                    // Drops one leading V or v: "V2.1" becomes "2.1", while "2.1" is kept as it
                    // is.
                    if (deviceRevision.StartsWith("V") || deviceRevision.StartsWith("v"))
                    {
                        deviceRevision = deviceRevision.Substring(1);
                    }
                }
            }
            return pon;

        }

       /// <summary>
       /// Treats the number as a package when none of its linked numbers is a Velbeza serial but at
       /// least one is a 13-digit serial. For example, three linked 13-digit serials and one MAC
       /// give true, while any linked Velbeza serial gives false. The linked 13-digit serials are
       /// passed out in both cases.
       /// </summary>
       public bool isPackage(string jalrovikSnStr, out List<string> jalrovikSnList)
       {
           List<string> sysafenSnList;
           List<string> macList;
           getSlaveIsnrByMasterIsnr(jalrovikSnStr, out sysafenSnList, out macList, out jalrovikSnList);
           if (sysafenSnList.Count == 0 && jalrovikSnList.Count > 0)
           {
               return true;
           }
           else
           {
               return false;
           }
       }

       /// <summary>
       /// Sends one SOAP call and returns every element in the reply named after functionName, in
       /// document order. Failures show up only as exceptions: mismatched parameter arrays, a
       /// failed connection or read, a reply that is not XML, or an errors element in the reply.
       /// </summary>
       public IEnumerable<XElement> getDataFromJalrovikDb(string serverAddress, 
                                                        string environment, 
                                                        string functionName, 
                                                        string[] parameterNames, 
                                                        string[] parameterValues)
       {
           // Names and values are paired by index, so the two arrays must have the same length.
           if (parameterNames.Length != parameterValues.Length)
           {
               throw (new Exception("Unequal amount of parameter names and values"));
           }

           var request_ = (HttpWebRequest)WebRequest.Create(new Uri(serverAddress));

           // Authenticate
           request_.Credentials = CredentialCache.DefaultCredentials;

           // Set header
           request_.Headers.Add("Accept-Language", "de-AT");
           request_.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/7.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E; InfoPath.3)";
           request_.Headers.Add("Accept-Encoding", "gzip, deflate");
           request_.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
           request_.Accept = "application/x-ms-application, image/jpeg, application/xaml+xml, image/gif, image/pjpeg, application/x-ms-xbap, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
           request_.KeepAlive = true;

           // Init strings
           string postData = "";

           // Write head of SOAP request
           postData += "<soapenv:Envelope" + System.Environment.NewLine +
           " xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"" +
           System.Environment.NewLine +
           " xmlns:env=\"" + environment + "\">" +
           System.Environment.NewLine +
           " <soapenv:Header/>" +
           System.Environment.NewLine +
           " <soapenv:Body>" +
           System.Environment.NewLine +
           "  <env:" + functionName + ">" +
           System.Environment.NewLine;

           
           // add parameters
           for (int i = 0; i < parameterNames.Length; i++)
           {
               // Each pair becomes one child element of the function element; for example, mais
               // with 1234567890123 gives <mais>1234567890123</mais>.
               postData += "   <" + parameterNames[i] + ">" + parameterValues[i] + "</" + parameterNames[i] + ">" +
               System.Environment.NewLine;
           }

           // Write tail of SOAP request
           postData += "  </env:" + functionName + ">" +
           System.Environment.NewLine +
           " </soapenv:Body>" +
           System.Environment.NewLine +
           "</soapenv:Envelope>";

           // make web request
           byte[] data = System.Text.Encoding.ASCII.GetBytes(postData);
           request_.Method = "POST";
           request_.ContentType = "text/xml; charset=utf-8";
           // The length is taken from the ASCII-encoded bytes, where any non-ASCII character has
           // become '?'. It must be set before GetRequestStream opens the body.
           request_.ContentLength = data.Length;
           using (var stream = request_.GetRequestStream())
           {
               stream.Write(data, 0, data.Length);
           }

           // process response
           string responseString;
           // Any failure while getting or reading the reply is rewrapped with the original as
           // inner exception. This includes an HTTP error status, which GetResponse raises as a
           // WebException.
           try
           {
               // the exception here probably due to timeout
               using (var response = (HttpWebResponse)request_.GetResponse())
               using (var reader = new StreamReader(response.GetResponseStream()))
                   responseString = reader.ReadToEnd();
           }
           catch(Exception e)
           {
               throw(new Exception("Could not connect to JALROVIK Server! Try Again", e));
           }
           // XElement.Parse throws XmlException on a reply that is not well-formed XML, and that
           // exception is not wrapped.
           XElement rawXElement = XElement.Parse(responseString);

           IEnumerable<XElement> errors = rawXElement.Descendants("errors");
           // Each errors element becomes one line "erco: ertx", and the lines are joined with
           // newlines, so two errors give a two-line message.
           if (errors.Count() > 0) // we got an errors element
           {
               throw(new Exception(string.Join(System.Environment.NewLine, errors.Select(a => string.Join(": ", a.Element("erco").Value, a.Element("ertx").Value)))));
           }

           // A plain string name matches only elements without a namespace. The result is lazy,
           // but the reply has already been fetched and parsed by this point.
           return rawXElement.Descendants(functionName);
       }

       /// <summary>
       /// Same request as getDataFromJalrovikDb, but returns the raw reply without parsing it or
       /// checking for errors.
       /// </summary>
       public string getStringDataFromJalrovikDb(string serverAddress, 
                                              string environment, 
                                              string functionName, 
                                              string[] parameterNames, 
                                              string[] parameterValues)
       {
           if (parameterNames.Length != parameterValues.Length)
           {
               throw (new Exception("Unequal amount of parameter names and values"));
           }
           
           var request_ = (HttpWebRequest)WebRequest.Create(new Uri(serverAddress));

           // Authenticate
           request_.Credentials = CredentialCache.DefaultCredentials;

           // Set header
           request_.Headers.Add("Accept-Language", "de-AT");
           request_.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/7.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E; InfoPath.3)";
           request_.Headers.Add("Accept-Encoding", "gzip, deflate");
           request_.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
           request_.Accept = "application/x-ms-application, image/jpeg, application/xaml+xml, image/gif, image/pjpeg, application/x-ms-xbap, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
           request_.KeepAlive = true;

           // Init strings
           string postData = "";

           // Write head of SOAP request
           postData += "<soapenv:Envelope" + System.Environment.NewLine +
           " xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"" +
           System.Environment.NewLine +
           " xmlns:env=\"" + environment + "\">" +
           System.Environment.NewLine +
           " <soapenv:Header/>" +
           System.Environment.NewLine +
           " <soapenv:Body>" +
           System.Environment.NewLine +
           "  <env:" + functionName + ">" +
           System.Environment.NewLine;

           
           // add parameters
           for (int i = 0; i < parameterNames.Length; i++)
           {
               postData += "   <" + parameterNames[i] + ">" + parameterValues[i] + "</" + parameterNames[i] + ">" +
               System.Environment.NewLine;
           }

           // Write tail of SOAP request
           postData += "  </env:" + functionName + ">" +
           System.Environment.NewLine +
           " </soapenv:Body>" +
           System.Environment.NewLine +
           "</soapenv:Envelope>";

           // make web request
           byte[] data = System.Text.Encoding.ASCII.GetBytes(postData);
           request_.Method = "POST";
           request_.ContentType = "text/xml; charset=utf-8";
           request_.ContentLength = data.Length;
           using (var stream = request_.GetRequestStream())
           {
               stream.Write(data, 0, data.Length);
           }

           // process response
           string responseString;
           try
           {
               // the exception here probably due to timeout
               using (var response = (HttpWebResponse)request_.GetResponse())
               using (var reader = new StreamReader(response.GetResponseStream()))
                   responseString = reader.ReadToEnd();
           }
           catch(Exception e)
           {
               throw(new Exception("Could not connect to JALROVIK Server! Try Again", e));
           }

           // A reply that carries errors elements, or is not XML at all, comes back here without
           // an exception.
           return responseString;
       }

        // write in jalrovik csv format to edi/PROD_In_Port
        public void writeDataToJalrovikDb(string jalrovikSnr, 
                                      string velbezaSnr = null, 
                                      string macAddress = null, 
                                      string[] slaveIds = null, 
                                      int millisTimeoutApplied = 0)
        {
            // Collects one CSV line per link. All parameter checks run before anything is written,
            // so a bad value leaves no file behind.
            string fileString = "";

            // parameter checks
            if (!isJalrovikSnr(jalrovikSnr))
            {
                throw (new Exception("Wrong JALROVIK serial number was given"));
            }

            if (!String.IsNullOrWhiteSpace(velbezaSnr))
            {
                if (!isVelbezaSn(velbezaSnr))
                {
                    throw (new Exception("Wrong Jalsanix serial number was given"));
                }
                // The line layout is serial;master;linked value;;BLUE, for example
                // 1234567890123;;123-4567-8-000042;;BLUE with the master column left empty.
                fileString += jalrovikSnr + ';'
                            + ';' // no master id
                            + velbezaSnr + ';'
                            + ';'
                            + "BLUE" + System.Environment.NewLine;
            }

            if (!String.IsNullOrWhiteSpace(macAddress))
            {
                if (!isMacAddress(macAddress))
                {
                    throw (new Exception("Wrong MAC address was given"));
                }
                fileString += jalrovikSnr + ';'
                            + ';' // no master id
                            + macAddress + ';'
                            + ';'
                            + "BLUE" + System.Environment.NewLine;
            }

            if (slaveIds != null)
            {
                foreach (string slaveId in slaveIds)
                {
                    if (!isJalrovikSnr(slaveId))
                    {
                        throw (new Exception("Wrong slave id was given"));
                    }

                    // Slave lines swap the roles: the slave serial comes first and this serial
                    // goes into the master column, as in 2222222222222;1234567890123;;;BLUE.
                    fileString += slaveId + ';'
                                + jalrovikSnr + ';'
                                + ';'
                                + ';'
                                + "BLUE" + System.Environment.NewLine;
                }
            }

            // write csv file
            string pathToCsv = pathToEdiProdInPort_ + "LOG_BLUE_" + Guid.NewGuid().ToString() + ".csv";

            // When no Velbeza serial, MAC or slave is given there is nothing to write, so the call
            // fails instead of creating an empty file.
            if (fileString == "")
            {
                throw (new Exception("Nothing to do! Were you not trying to write to DB?"));
            }

            // The GUID in the file name keeps concurrent calls from overwriting each other's
            // files. Any write failure is replaced by an exception that names the folder and does
            // not carry the original as inner exception.
            try
            {
                System.IO.File.WriteAllText(pathToCsv, fileString);
            }
            catch
            {
                throw (new Exception("Could not write .csv file to " + pathToEdiProdInPort_));
            }

            // wait until the csv file has been picked up or the timeout has passed
            if (millisTimeoutApplied > 0)
            { 
                // Polls every 100 ms until the file is gone or the deadline passes. The method
                // returns normally in both cases, so the caller cannot tell whether the file was
                // taken. A timeout of zero or less skips the wait.
                DateTime futureDateTime = DateTime.Now.Add(TimeSpan.FromMilliseconds(millisTimeoutApplied));
                while (DateTime.Now <= futureDateTime && System.IO.File.Exists(pathToCsv))
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Requires exactly 13 ASCII digits, with no sign or spaces. A null argument makes
        /// Regex.IsMatch throw ArgumentNullException.
        /// </summary>
        public static bool isJalrovikSnr(string jalrovikSn)
        {
            return Regex.IsMatch(jalrovikSn, "^([0-9]{13})$");
        }

        public static bool isJalrovikGesamtArtikelnummer(string jalrovikSn)
        {            
            // Accepts 15 letters, digits, hyphens or whitespace characters followed by 4 digits,
            // which fits the 15/1/3 split in splitGesamtArtikelNr.
            return Regex.IsMatch(jalrovikSn, "^[0-9a-zA-Z-\\s]{15}[0-9]{4}$");
        }

        public static bool isMacAddress(string macAddress)
        {
            // Expects six hex pairs separated by ':' or '-'. Each separator is checked on its own,
            // so mixed separators such as 00:1A-2B:3C:4D:5E also pass.
            return Regex.IsMatch(macAddress, "^(?:[0-9a-fA-F]{2}[:-]){5}[0-9a-fA-F]{2}$");
        }

        /// <summary>
        /// Splits a Velbeza serial such as 123-4567-8-000042 into pon 123-4567-8 (the first 10
        /// characters) and seqNr 000042 (the six characters after the hyphen at index 10).
        /// </summary>
        public static void splitSysafenSnrToPonAndSeqNr(string velbezaSnr, out string pon, out string seqNr)
        {
            if (isVelbezaSn(velbezaSnr))
            {
                pon = velbezaSnr.Substring(0, 10);
                seqNr = velbezaSnr.Substring(11, 6);
            }
            else
            {
                throw (new Exception("Cannot split the given Velbeza Snr"));
            }
        }

        public static bool isVelbezaSn(string velbezaSn)
        {
           
            // Looks for the 3-4-1-6 digit groups joined by hyphens that DbOperations builds from a
            // PON and a six-digit sequence number.
            return Regex.IsMatch(velbezaSn, "[0-9]{3}-[0-9]{4}-[0-9]{1}-[0-9]{6}");
        }
    }
}
