/*
 * Fills the variables of a label template and prints it through the Lppx2 COM application from the
 * LabelManager2 library. Each public method gets an application instance from getApplication,
 * closes any open documents, opens the template, checks that exactly one document is open, sets
 * the variables, selects the printer with switchPrinter, prints and then calls quitLppx2. The
 * deleteApp flag returned by getApplication is passed to every quitLppx2 call, so only an instance
 * this code created is closed and quit, while a running one just loses this reference. The checked
 * failures call quitLppx2 before throwing IOException.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using LabelManager2;

namespace Label_Printer
{
    public class LabelPrinter
    {
        /// <summary>
        /// Prints the camera label.
        /// </summary>
        /// <param name="filenameLabel">The filename label.</param>
        /// <param name="printerName">Name of the printer.</param>
        /// <param name="pon">The pon.</param>
        /// <param name="jalrovikSnr">The internal serial number.</param>
        /// <param name="sequentialNr">The sequential nr.</param>
        /// <param name="macAddress">The mac address.</param>
        /// <param name="productName">Name of the product.</param>
        /// <param name="deviceRevision">The device revision.</param>
        /// <param name="powerSupply1">The power supply1.</param>
        /// <param name="powerSupply2">The power supply2.</param>
        /// <exception cref="System.IO.IOException"></exception>
        public static void printCameraLabel(string filenameLabel, string printerName, string jalrovikSnr,  string pon, int sequentialNr, string macAddress, string productName, string deviceRevision, string powerSupply1, string powerSupply2)
        {
            Application app = null;
            // deleteApp is true only when getApplication created a new instance, so an instance
            // that was already running is left open by quitLppx2.
            bool deleteApp = getApplication(ref app);

            // Open documents are closed without saving, including those in an already running
            // instance, so the Count check after Open sees only this template.
            if (app.Documents.Count > 0)
            {
                app.Documents.CloseAll(false);
            }
            Document doc = app.Documents.Open(filenameLabel, false);
            if (doc == null)
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: Label " + filenameLabel + " cannot be opened");
            }
            // After CloseAll and Open exactly one document should be open; any other count
            // releases the application and throws.
            if (app.Documents.Count != 1)
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: More than one label open!!");
            }
            doc.Variables.Item("ProductName").Value = productName;
            doc.Variables.Item("DeviceRevision").Value = deviceRevision;
            // For example, pon "AB12" and sequentialNr 42 give "AB12-000042"; D6 pads to at least
            // six digits and does not cut longer numbers, so 1234567 stays "1234567".
            doc.Variables.Item("SerialNumber").Value = pon + "-" + sequentialNr.ToString("D6");
            doc.Variables.Item("MacAddress").Value = macAddress;
            doc.Variables.Item("PowerSupply1").Value = powerSupply1;
            doc.Variables.Item("PowerSupply2").Value = powerSupply2;
            doc.Variables.Item("JalrovikSnr").Value = jalrovikSnr;
            // switchPrinter returns false when printerName matches neither the document's current
            // printer nor any installed printer.
            if (!switchPrinter(app, doc, printerName))
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: could not find printer " + printerName);
            }

            doc.PrintDocument(1);
            quitLppx2(ref app, deleteApp);
        }

        public static void printModuleLabel(string filenameLabel, string printerName, string pon, int sequentialNr, string deviceRevision)
        {
            Application app = null;
            bool deleteApp = getApplication(ref app);

            if (app.Documents.Count > 0)
            {
                app.Documents.CloseAll(false);
            }
            Document doc = app.Documents.Open(filenameLabel, false);
            if (doc == null)
            {
                app.GetLastError();
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: Label " + filenameLabel + " cannot be opened");
            }
            if (app.Documents.Count != 1)
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: More than one label open!!");
            }
            // Setting the variables is wrapped here, so a failure, such as a variable the template
            // lacks, releases the application before an IOException replaces the first exception.
            try
            {
                doc.Variables.Item("DeviceRevision").Value = deviceRevision;
                doc.Variables.Item("Pon").Value = pon;
                doc.Variables.Item("SequentialNr").Value = sequentialNr.ToString("D6");
            }
            catch
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: Error setting variable values");
            }
            if (!switchPrinter(app, doc, printerName))
            {
                quitLppx2(ref app, deleteApp);
                throw new IOException("LabelPrinter: Could not find printer " + printerName);
            }

            doc.PrintDocument(1);
            quitLppx2(ref app, deleteApp);
        }

        /// <summary>
        /// Attaches to a running "Lppx2.Application" if GetActiveObject finds one, and any failure
        /// there counts as none running; otherwise it creates a new instance. The return value
        /// tells the caller whether it owns that instance.
        /// </summary>
        private static bool getApplication(ref Application app)
        {
            object tmp;
            try
            {
                tmp = Marshal.GetActiveObject("Lppx2.Application");
            }
            catch
            {
                tmp = null;
            }
            try
            {
                if (tmp == null)
                {
                    app = new ApplicationClass();
                    return true;
                }
                else
                {
                    app = (Application)tmp;
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }

        }

        /// <summary>
        /// Only an owned instance has its documents closed and is quit; in both cases the COM
        /// reference is released and the caller's variable is set to null through ref.
        /// </summary>
        private static void quitLppx2(ref Application app, bool deleteApp)
        {
            if (app != null)
            {
                if (deleteApp)
                {
                    app.Documents.CloseAll(false);
                    app.Quit();
                    deleteApp = false;
                }
                Marshal.ReleaseComObject(app);
                app = null;
            }
        }

        /// <summary>
        /// Returns true at once when the document already uses printerName. Otherwise each entry in
        /// the printer list is read as "name,port" and split at the last comma, so names that
        /// contain commas still match.
        /// </summary>
        private static bool switchPrinter(Application app, Document doc, string printerName)
        {
            if (doc == null)
                return false;

            PrinterSystem printerSys = app.PrinterSystem();
            Strings available_printers = printerSys.Printers(enumKindOfPrinters.lppxAllPrinters);
            if (doc.Printer.Name == printerName)
                return true;
            int printerCount = available_printers.Count;
            string tmp = "";

            // The printer collection is read with indexes 1 through Count.
            for (int i = 1; i <= printerCount; i++)
            {
                tmp = available_printers.Item(i);
                int ix = tmp.LastIndexOf(',');
                if (ix != -1 && tmp.Substring(0, ix) == printerName)
                {
                    bool directAccess = false;
                    // For example, "Zebra,->USB001" gives name "Zebra" and port "->USB001", which
                    // the check below turns into port "USB001" with directAccess set to true.
                    string portName = tmp.Substring(ix + 1);
                    // A leading "->" on the port part is removed before SwitchTo gets the port,
                    // and it sets the directAccess flag.
                    if (portName.StartsWith("->"))
                    {
                        portName = portName.Substring(2);
                        directAccess = true;
                    }
                    doc.Printer.SwitchTo(printerName, portName, directAccess);
                    Marshal.ReleaseComObject(available_printers);
                    Marshal.ReleaseComObject(printerSys);

                    return true;
                }
            }
            // When no entry matches, both COM objects are released and false is returned, and the
            // callers then throw.
            Marshal.ReleaseComObject(available_printers);
            Marshal.ReleaseComObject(printerSys);
            return false;
        }
    }
}
