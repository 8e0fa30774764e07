// Stand-in for the BarTender label program's automation API (a host program, not rebuilt here).
// PrintOut writes the template's path and each named value to "<template>.printed.txt" beside
// the template, so a printed label can be read.
using System.Collections.Generic;
using System.IO;

namespace BarTender
{
    public enum BtSaveOptions { btDoNotSaveChanges }

    public interface IBtFormat
    {
        void SetNamedSubStringValue(string name, string value);
        void PrintOut(bool showStatusWindow, bool showPrintDialog);
    }

    public class Application
    {
        public Formats Formats { get; } = new Formats();

        public void Quit(BtSaveOptions options) { }
    }

    public class Formats
    {
        public IBtFormat Open(string path, bool closeOutFirstFormat, string printer)
        {
            return new Format(path);
        }
    }

    internal class Format : IBtFormat
    {
        private readonly string path;
        private readonly List<string> values = new List<string>();

        public Format(string path) { this.path = path; }

        public void SetNamedSubStringValue(string name, string value) { values.Add(name + ";" + value); }

        public void PrintOut(bool showStatusWindow, bool showPrintDialog)
        {
            values.Insert(0, path);
            File.WriteAllLines(path + ".printed.txt", values);
        }
    }
}
