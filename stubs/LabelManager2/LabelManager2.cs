// Stand-in for LabelManager2, the COM library of the label program (ProgID Lppx2.Application) that
// LabelPrinter drives; only the members LabelPrinter.cs calls. It opens the template, keeps the
// variables and the printer, and PrintDocument writes the filled-in label as text beside the template.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace LabelManager2
{
    public enum enumKindOfPrinters { lppxAllPrinters }

    public class ApplicationClass : Application { }

    public class Application
    {
        public Documents Documents { get; } = new Documents();

        public PrinterSystem PrinterSystem() { return new PrinterSystem(); }

        public int GetLastError() { return Documents.lastError; }

        public void Quit() { Documents.CloseAll(false); }
    }

    public class Documents
    {
        private readonly List<Document> open_ = new List<Document>();
        internal int lastError;

        public int Count { get { return open_.Count; } }

        public void CloseAll(bool save) { open_.Clear(); }

        /// <summary>Returns null when the template cannot be opened; GetLastError then tells why.</summary>
        public Document Open(string fileName, bool readOnly)
        {
            try
            {
                using (File.OpenRead(fileName)) { }
            }
            catch (Exception ex)
            {
                lastError = ex.HResult;
                return null;
            }
            Document doc = new Document(fileName);
            open_.Add(doc);
            return doc;
        }
    }

    public class Document
    {
        private readonly string fileName_;

        internal Document(string fileName) { fileName_ = fileName; }

        public Variables Variables { get; } = new Variables();

        public Printer Printer { get; } = new Printer();

        /// <summary>Appends the label as text to "template.printed.txt" beside the template.</summary>
        public void PrintDocument(int quantity)
        {
            string text = "Printer: " + Printer.Name + Environment.NewLine
                        + "Quantity: " + quantity + Environment.NewLine
                        + string.Concat(Variables.all.Select(v => v.Key + "=" + v.Value.Value + Environment.NewLine))
                        + Environment.NewLine;
            File.AppendAllText(fileName_ + ".printed.txt", text);
        }
    }

    public class Variables
    {
        internal readonly Dictionary<string, Variable> all = new Dictionary<string, Variable>();

        /// <summary>The template's fields cannot be read here, so a variable is kept from its first use.</summary>
        public Variable Item(string name)
        {
            if (!all.TryGetValue(name, out Variable v))
            {
                v = new Variable();
                all.Add(name, v);
            }
            return v;
        }
    }

    public class Variable
    {
        public string Value { get; set; }
    }

    public class Printer
    {
        public string Name { get; private set; } = new PrinterSettings().PrinterName;

        public void SwitchTo(string printerName, string port, bool directAccess)
        {
            Name = printerName;
        }
    }

    public class PrinterSystem
    {
        /// <summary>The installed printers as "name,port"; the system gives no port, so it stays empty.</summary>
        public Strings Printers(enumKindOfPrinters kind)
        {
            return new Strings(PrinterSettings.InstalledPrinters.Cast<string>().Select(p => p + ",").ToList());
        }
    }

    public class Strings
    {
        private readonly List<string> items_;

        internal Strings(List<string> items) { items_ = items; }

        public int Count { get { return items_.Count; } }

        /// <summary>1-based, as the callers index it.</summary>
        public string Item(int index) { return items_[index - 1]; }
    }
}
