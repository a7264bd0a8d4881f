/*
 * Loads configuration values from an XML file into a DataTreeRoot built against a description
 * tree, and writes a data tree back to XML. Loading reads the file's version from the root's INFO
 * element and refuses files newer than the description. Saving writes INFO first, then each data
 * node recursively, with containers as elements and saved variables as attributes.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;


namespace PritaRel.Config
{
    public static class XmlConverter
    {
        public static DataTreeRoot LoadConfigDataFromXml(string x_xmlFilename, DescTreeRoot x_descTreeRoot)
        {
            if (x_descTreeRoot == null)
            {
                throw new NullReferenceException("The DescTreeRoot 'x_descTreeRoot' in XmlConverter.LoadConfigDataFromXml is null");
            }

            XmlDocument document = new XmlDocument();
            // With no XmlResolver, external DTDs and entities referenced by the file are not
            // fetched during Load.
            document.XmlResolver = null;
            document.Load(x_xmlFilename);

            // The root element named after the description root must contain an INFO child with a
            // File_Version attribute; if any of these is missing, a null is dereferenced and the
            // load fails.
            VersionNumber xmlVersion = new VersionNumber(document.SelectSingleNode(x_descTreeRoot.Name).SelectSingleNode("INFO").Attributes["File_Version"].Value);
            // Only a newer file is refused: an equal or older version, such as 1.3 against 1.4,
            // passes through with its own version for DataTreeRoot to work with.
            if(xmlVersion.CompareTo(x_descTreeRoot.Version) > 0)
            {
                throw new InvalidOperationException($"Can't load configuration with version number {xmlVersion} which is greater the version supported by the application {x_descTreeRoot.Version}");
            }

            var rootNode = document.SelectSingleNode(x_descTreeRoot.Name);
            return new DataTreeRoot(x_descTreeRoot, xmlVersion, rootNode);
        }

        public static void SaveConfigDataToXml(string x_xmlFilename, DataTreeRoot x_dataTreeRoot)
        {
            if (x_xmlFilename == null)
            {
                throw new NullReferenceException("The file 'x_xmlFilename' in XmlConverter.SaveConfigDataToXml is null");
            }
            if (x_dataTreeRoot == null)
            {
                throw new NullReferenceException("The DataTreeRoot 'x_dataTreeRoot' in XmlConverter.SaveConfigDataToXml is null");
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            XmlWriter xmlWriter = XmlWriter.Create(x_xmlFilename, settings);
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement(x_dataTreeRoot.Name);

            xmlWriter.WriteStartElement("INFO");
            // The saved file takes the description's version, not the version of the file it came
            // from, so re-saving an older file stamps the current version.
            xmlWriter.WriteAttributeString("File_Version", x_dataTreeRoot.Desc.Version.ToString());
            xmlWriter.WriteEndElement();
            foreach (DataTreeNode dataChild in x_dataTreeRoot.Children)
            {
                WriteToXml(xmlWriter, dataChild);
            }

            xmlWriter.WriteEndElement();
            xmlWriter.Close();
        }

        private static void WriteToXml(XmlWriter x_xmlWriter, DataTreeNode x_dataTreeNode)
        {
            // Children are written in enumeration order. XmlWriter accepts attributes only right
            // after a start element, so variable children must come before container children, or
            // WriteAttributeString throws and the error is rewrapped below.
            if (x_dataTreeNode is IEnumerable<DataTreeNode> dataTreeWithChildNode)
            {
                try
                {
                    x_xmlWriter.WriteStartElement(x_dataTreeNode.Name);
                }
                catch (Exception ex)
                {
                    // The writer's error is rethrown with the node's tree name so the failing node
                    // can be located; only the original message is kept.
                    throw new Exception($"Error while writing start element to XML in data tree node '{x_dataTreeNode.TreeName}' ({ex.Message})");
                }

                // write children
                foreach (var child in dataTreeWithChildNode)
                {
                    WriteToXml(x_xmlWriter, child);
                }

                try
                {
                    x_xmlWriter.WriteEndElement();
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error while writing end element to XML in node '{x_dataTreeNode.TreeName}' ({ex.Message})");
                }
            }
            else if (x_dataTreeNode is DataTreeVar dataTreeVar)
            {
                // Only variables whose Behavior equals Saved exactly are written; all others are
                // left out of the file without notice.
                if (dataTreeVar.Desc.Behavior == DescTreeVar.BehaviorFlags.Saved)
                {
                    try
                    {
                        x_xmlWriter.WriteAttributeString(dataTreeVar.Name, dataTreeVar.Value.ToString());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Error while writing attribute to XML in var '{dataTreeVar.TreeName}' ({ex.Message})");
                    }
                }
            }
            else
            {
                throw new InvalidOperationException($"Unexpected data tree node: {x_dataTreeNode.TreeName}");
            }
        }
    }
}
