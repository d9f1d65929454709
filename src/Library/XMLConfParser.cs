using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace CatChecker.Library
{
    //parser for a XML configuration file in the program's folder
    public class XMLConfParser
    {
        //path of the configuration file
        private string _fileName;

        //Constructor - the configuration name is the file name without .xml
        public XMLConfParser(string configName)
        {
            _fileName = AppDomain.CurrentDomain.BaseDirectory + configName + ".xml";
        }

        //method gives the attributes, name to value, of each element which has no text value of its own
        public List<Hashtable> getNonvalueItemList()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_fileName);

            List<Hashtable> itemList = new List<Hashtable>();
            foreach (XmlElement element in doc.GetElementsByTagName("*")) {
                if (element.SelectSingleNode("text()") == null) {
                    Hashtable item = new Hashtable();
                    foreach (XmlAttribute attribute in element.Attributes) {
                        item[attribute.Name] = attribute.Value;
                    }
                    itemList.Add(item);
                }
            }
            return itemList;
        }
    }
}
