/*
 * Builds an XML session journal in memory and writes it to a file whose name is stamped with the
 * creation time. The constructor creates a root element holding a start timestamp and saves at
 * once; callers then add elements under slash-separated paths, and any missing element along the
 * path is created first. Close appends an end timestamp and saves. Paths and tags are checked as
 * XML names, and text content as legal XML characters, before any node is added. Save rewrites the
 * whole file each time it is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DSAUtility
{
    class JournalListener
    {
        private readonly XDocument _sessionXDocument;
        private readonly string _outputFile;
        private const char DELIMITER = '/';
        private const string ROOT_NODE_NAME = "session";
        private const string START_DATESTAMP_NODE_NAME = "StartTimeStamp";
        private const string END_DATESTAMP_NODE_NAME = "EndTimeStamp";


        public JournalListener(string outputFilePrefix, string outputFilePath)
        {
            _sessionXDocument = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(ROOT_NODE_NAME,
                    new XElement(START_DATESTAMP_NODE_NAME, DateTime.Now)));
            // The file is named prefix-yyyy-MM-dd-HH-mm-ss.xml inside outputFilePath, so two
            // listeners created in the same second with the same prefix write to the same file.
            _outputFile =
                Path.Combine(outputFilePath, outputFilePrefix + DateTime.Now.ToString("-yyyy-MM-dd-HH-mm-ss") + ".xml");
            Save();
        }

        public void Close()
        {
            // Nothing stops later additions after Close, and calling Close twice appends a second
            // end timestamp.
            _sessionXDocument.Root?.Add(new XElement(END_DATESTAMP_NODE_NAME, DateTime.Now));
            Save();
        }

        public void AddPathAndElement(string path, string tag, string content)
        {
            if (!IsValidXml(path, tag, content))
                throw new ArgumentException();
            // The path is resolved, and missing elements created, only after path, tag and content
            // have all passed validation.
            var subXpath = AddPathToDocument(path);
            AddElement(subXpath, tag, content);
        }

        public void AddPathAndElementWithSubElements(string path, string tag, Dictionary<string, object> elements)
        {
            if (!IsValidPath(path, tag))
                throw new ArgumentException();
            // Only path and tag are validated up front; a bad value inside elements makes
            // CreateElement throw after the path elements have been added.
            var subXpath = AddPathToDocument(path);
            var element = new XElement(tag);
            foreach (var name in elements.Keys)
            {
                var addElement = CreateElement(name, elements[name]);
                element.Add(addElement);
            }
            AddElement(subXpath, element);
        }

        /// <summary>
        /// Converts a value recursively: a string becomes a text element, a dictionary becomes an
        /// element with one child per key, and a list of one-entry dictionaries becomes an element
        /// with one child per item in list order. Null and every other type, numbers included,
        /// throw ArgumentException. For example, "Driver" with a list holding {Name:"x"} and
        /// {Name:"y"} gives a Driver element containing two Name elements.
        /// </summary>
        private XElement CreateElement(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentException($"name {name} has null value");
            }
            var stringValue = value as string;
            if (stringValue != null)
            {
                return new XElement(name, stringValue);
            }
            var valueList = value as List<Dictionary<string, object>>;
            if (valueList != null) // if it is a list of dictionaries
            {
                XElement arrayXML = new XElement(name);
                foreach (var dict in valueList)
                {
                    // Each list item must hold exactly one key so that it maps to exactly one
                    // child; a list is what allows repeated child names, which a single dictionary
                    // cannot hold.
                    if (dict.Keys.Count != 1)
                    {
                        throw new ArgumentException();
                    }
                    else
                    {
                        var key = dict.Keys.First();
                        arrayXML.Add(CreateElement(key, dict[key]));
                    }
                }

                return arrayXML;
            }
            var valueDict = value as Dictionary<string, object>;
            if (valueDict != null) // if it is a dictionary
            {
                XElement dictionaryXML = new XElement(name);
                foreach (var key in valueDict.Keys)
                {
                    dictionaryXML.Add(CreateElement(key, valueDict[key]));
                }

                return dictionaryXML;
            }

            throw new ArgumentException();

        }

        public void Save()
        {
            _sessionXDocument.Save(_outputFile);
        }

        /// <summary>
        /// This method takes a path string and adds it to a XDocument _root
        /// </summary>
        private string AddPathToDocument(string path)
        {
            if (!IsValidPath(path))
                throw new ArgumentException(path);
            // The XPath starts at "/session", so every path is resolved relative to the root
            // element.
            var xPath = AddValuetoXpath("", ROOT_NODE_NAME);
            if (path == "") //no path returns the root
                return xPath;
            // Unlike IsValidPath, this split keeps empty entries. For example, "Errors" gives one
            // segment and the result "/session/Errors".
            var pathTags = path.Split(DELIMITER);
            xPath = CreatePath(xPath, pathTags.ToList());
            return xPath;
        }

        /// <summary>
        /// Walks the segments recursively and consumes nodeList, which is a copy made by ToList.
        /// For each segment it selects the first matching child under the current XPath, adds a new
        /// child only if none exists, and extends the XPath with that child's name. Because the
        /// first match is reused, repeated calls with the same path share one element; for example,
        /// every logged error lands in a single Errors element.
        /// </summary>
        private string CreatePath(string xPath, List<string> nodeList)
        {
            if (nodeList.Count == 0)//if empty return the xpath
                return xPath;
            var root = _sessionXDocument.Root;
            var elementExists = root?.XPathSelectElement(AddValuetoXpath(xPath, nodeList[0])) != null; //get if subnode exists
                XElement node;
            if (!elementExists)
                node = AddElement(xPath, nodeList[0]);
            else //if it exists, get it
                node = root?.XPathSelectElement(AddValuetoXpath(xPath, nodeList[0])); //get subnode
            xPath = AddValuetoXpath(xPath, node.Name.ToString()); //add the node to the xpath
            nodeList.RemoveAt(0);
            return CreatePath(xPath, nodeList);
        }

        private bool IsValidXml(string path, string tag, string content)
        {
            return IsValidPath(path, tag) && IsValidContent(content);
        }

        /// <summary>
        /// Joining path and tag lets one check cover both; with an empty path the joined "/tag" has
        /// an empty first part, which the split below drops.
        /// </summary>
        private bool IsValidPath(string path, string tag)
        {
            return IsValidPath(path + "/" + tag);
        }

        /// <summary>
        /// Compiling the growing XPath throws on a malformed step, and VerifyName throws on any
        /// segment that is not a valid XML name. The failure is logged with skipAddKeyValue set so
        /// that the error is not written back into this journal, which would run validation again.
        /// </summary>
        private bool IsValidPath(string path)
        {
            //This method returns true if the path has valid xml including the separator tags
            //if it fails, it logs the message and returns false
            try
            {
                var xPath = AddValuetoXpath("", ROOT_NODE_NAME);
                var xPaths = path.Split(new[] { DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var tag in xPaths)
                {
                    xPath = AddValuetoXpath(xPath, tag);
                }

                foreach (var tag in xPaths)
                {
                    XmlConvert.VerifyName(tag);
                }
            }
            catch (Exception e)
            {
                LoggingController.TraceError($"IsValidPath('{path}') failed: {e}", true);
                return false;
            }
            return true;
        }

        private bool IsValidContent(string content)
        {
            //This method returns false if the content has invalid xml characters
            //if the content is null, it is valid
            //if the string is empty, it is valid
            //described at http://www.w3.org/TR/xml/#charsets: #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]
            try
            {
                if (content != null)
                {
                    foreach (var c in content)
                    {
                        try
                        {
                            // A supplementary character is a pair of surrogates, which VerifyXmlChars checks together
                            if (!XmlConvert.IsXmlChar(c) && !char.IsSurrogate(c))
                                return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    XmlConvert.VerifyXmlChars(content);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compiling makes a malformed step throw XPathException; Expression returns the joined
        /// text itself, so ("/session", "Errors") gives "/session/Errors".
        /// </summary>
        private string AddValuetoXpath(string xPath, string valueToAdd)
        {
            //this method join paths togeher to be used by Xpath functions for navigating an XML.
            return XPathExpression.Compile(xPath + "/" + valueToAdd).Expression;
        }

        private XElement AddElement(string path, string tag)
        {
            XElement element = new XElement(tag);
            // XPathSelectElement returns null when nothing matches, and Add would then throw;
            // callers pass XPaths whose elements CreatePath or the root already provide.
            _sessionXDocument.XPathSelectElement(path).Add(element);
            return element;
        }

        private void AddElement(string path, string tag, string content)
        {
            // A null content becomes an empty element rather than no element.
            var element = new XElement(tag) { Value = content ?? "" };
            _sessionXDocument.XPathSelectElement(path).Add(element);
        }

        private void AddElement(string path, XElement element)
        {
            _sessionXDocument.XPathSelectElement(path).Add(element);
        }
    }
}
