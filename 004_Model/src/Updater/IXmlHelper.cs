/*
 * Contract for saving a string dictionary to an XML file, reading a file as an XDocument, and
 * taking an XElement from a document.
 */
using System.Xml.Linq;
using System.Collections.Generic;


namespace Model.Updater
{
    public interface IXmlHelper
    {
        void   SaveToXml(string path,Dictionary<string,string> dic);
        XDocument ReadFromXml(string path);
        XElement ReadFromXml(XDocument document);
    }
}
