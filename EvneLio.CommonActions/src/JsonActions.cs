/*
 * Reads, sets, deletes and merges values in JSON files. Each file is loaded as an XElement tree
 * through the JSON reader from JsonReaderWriterFactory, and values are found in that tree by
 * XPath. Every public method reads the file from disk again and caches no tree between calls.
 * Comments are stripped from the text before parsing. A changed tree is written back as indented
 * JSON behind whatever byte-order mark the file already had. SetJsonValue builds a missing path
 * through CreateItem, and MergeJsonFileTo hands two parsed trees to XmlMerger before saving the
 * target.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using EvneLio.Utilities;

namespace EvneLio.CommonActions
{
    public class JsonActions
    {
        private readonly ILogger logger;

        public JsonActions(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns the text of the first element the XPath selects, or null when nothing matches;
        /// for an object or array, XElement.Value joins the text of all nested values.
        /// </summary>
        public string GetJsonValue(string filePath, string xPath)
        {
            using (new StackTracer(logger, "filePath: " + filePath + ", xPath: " + xPath))
            {
                var rootElement = ParseJson(filePath);
                return rootElement.XPathSelectElement(xPath)?.Value;
            }
        }

        /// <summary>
        /// The type is set only on a leaf that CreateItem makes, as its type attribute, which the
        /// JSON writer reads to choose the output form; for example "number" writes the value
        /// without quotes. An existing element keeps its own type.
        /// </summary>
        public void SetJsonValue(string filePath, string xPath, string value, string type = "string")
        {
            using (new StackTracer(logger, "filePath: " + filePath + ", xPath: " + xPath))
            {
                var root = ParseJson(filePath);

                var item = root.XPathSelectElement(xPath);
                if (item == null)
                {
                    item = CreateItem(root, xPath, type);
                }

                // SetValue replaces all existing content, child elements included, with the text.
                item.SetValue(value);
                SaveJson(filePath, root);
            }
        }

        public void DeleteJsonValue(string filePath, string xPath)
        {
            using (IStackTracer st = new StackTracer(logger, "filePath: " + filePath + ", xPath: " + xPath))
            {
                var root = ParseJson(filePath);

                var item = root.XPathSelectElement(xPath);
                if (item != null)
                {
                    item.Remove();
                    st.ReturnValue("Removed.");
                }
                else
                {
                    st.ReturnValue("Not found.");
                }

                // The file is written even when nothing was removed, so it is rewritten without
                // its comments and in the writer's formatting.
                SaveJson(filePath, root);
            }
        }

        public void MergeJsonFileTo(string sourcePath, string targetPath, params string[] xPathExcludes)
        {
            using (IStackTracer st = new StackTracer(logger, $"sourcePath:{sourcePath}, targetPath:{targetPath}"))
            {
                // A missing source skips the merge and leaves the target file untouched; a missing
                // target is not checked here and makes File.ReadAllText in ParseJson throw.
                if (File.Exists(sourcePath))
                {
                    var sourceRoot = ParseJson(sourcePath);
                    var targetRoot = ParseJson(targetPath);

                    var merger = new XmlMerger(logger);
                    merger.MergeElements(sourceRoot, targetRoot, xPathExcludes);

                    SaveJson(targetPath, targetRoot);
                    st.ReturnValue("OK");
                }
                else
                {
                    st.ReturnValue($"MergeJsonFile skipped, because source file does not exist: {sourcePath}");
                }
            }
        }

        /// <summary>
        /// Builds the elements a missing XPath needs below its nearest existing ancestor and
        /// returns the new leaf, or null when no prefix matches. Each segment becomes an element
        /// name, so the path must hold plain slash-separated names.
        /// </summary>
        private XElement CreateItem(XElement root, string xPath, string type)
        {
            XElement result = null;

            string closestMatchingPath = string.Empty;
            XElement parentElement = null;
            // Tries ever shorter prefixes, cutting at each slash from the end. Example: for
            // /root/a/b/c with only /root/a present, /root/a/b finds nothing and /root/a is
            // chosen. An empty prefix falls back to the root element itself.
            for (int pos = xPath.LastIndexOf('/', xPath.Length - 1); pos >= 0; pos = xPath.LastIndexOf('/', pos - 1))
            {
                closestMatchingPath = xPath.Substring(0, pos);
                if (string.IsNullOrEmpty(closestMatchingPath))
                {
                    parentElement = root;
                    break;
                }

                parentElement = root.XPathSelectElement(closestMatchingPath);
                if (parentElement != null)
                {
                    break;
                }
            }

            if (parentElement != null)
            {
                string remainingPath = null;
                // Each middle segment becomes an empty object element that the next one is added
                // to, and the last segment is left for the leaf. In the example, startPos starts
                // at the slash after /root/a, so b is added as an object. No slash follows c, so c
                // becomes remainingPath.
                for (int startPos = closestMatchingPath.Length; startPos >= 0; startPos = xPath.IndexOf('/', startPos + 1))
                {
                    int pos = xPath.IndexOf('/', startPos + 1);
                    if (pos < 0)
                    {
                        remainingPath = xPath.Substring(startPos + 1);
                        break;
                    }

                    var newElement = new XElement(xPath.Substring(startPos + 1, pos-startPos- 1),
                        new XAttribute("type", "object"));
                    parentElement.Add(newElement);
                    parentElement = newElement;
                }

                result = new XElement(remainingPath, new XAttribute("type", type));
                parentElement.Add(result);
            }

            return result;
        }

        /// <summary>
        /// In this JSON-to-XML mapping the top element is named root and each value carries a type
        /// attribute. The text is turned into UTF-8 bytes because the reader takes bytes, and the
        /// Max quotas lift the reader's size and depth limits.
        /// </summary>
        private XElement ParseJson(string filePath)
        {
            var text = File.ReadAllText(filePath);
            var cleanText = CommentRemover.RemoveComments(text);
            var byteArray = Encoding.UTF8.GetBytes(cleanText);
            return XElement.Load(JsonReaderWriterFactory.CreateJsonReader(byteArray, 0, byteArray.Length,
                Encoding.UTF8, XmlDictionaryReaderQuotas.Max, null));
        }

        private void SaveJson(string filePath, XElement content)
        {
            // determine already saved preamble
            var preamble = new byte[0];
            using (var fileStream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            using (var streamReader = new StreamReader(fileStream, new UTF8Encoding(false), true))
            {
                // The reader detects a byte-order mark only when it first reads, so this read must
                // come before CurrentEncoding is checked. Without a mark the BOM-less UTF-8
                // default stays, and its preamble is empty. OpenOrCreate lets a missing file count
                // as having no mark.
                var buffer = new char[10];
                streamReader.Read(buffer, 0, buffer.Length);
                preamble = streamReader.CurrentEncoding.GetPreamble();
            }

            // Truncate empties the file before the mark is written back by hand. The writer itself
            // uses BOM-less UTF-8, so no second mark is written, and it is created owning the
            // stream and indenting its output.
            using (var fileStream = File.Open(filePath, FileMode.Truncate, FileAccess.Write, FileShare.None))
            {
                fileStream.Write(preamble, 0, preamble.Length);
                var writer = JsonReaderWriterFactory.CreateJsonWriter(fileStream, new UTF8Encoding(false), true, true);
                content.Save(writer);
                // The writer is never disposed, so Flush is what pushes the buffered JSON into the
                // stream before the stream is closed.
                writer.Flush();
            }
        }
    }
}
