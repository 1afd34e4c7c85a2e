/*
 * Merges one XElement tree into another by walking both from the top and matching child elements
 * by name. Source elements selected by the exclude XPaths are skipped wherever they occur, both
 * while walking and inside subtrees that are copied whole. That exclude set is worked out once per
 * public call and kept in a field that the recursive calls read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using EvneLio.Utilities;

namespace EvneLio.CommonActions
{
    internal class XmlMerger
    {
        private readonly ILogger logger;
        private XElement[] excludedFromSource;

        public XmlMerger(ILogger logger)
        {
            this.logger = logger;
        }

        public void MergeElements(XElement source, XElement target, string[] xPathExcludes)
        {
            excludedFromSource = xPathExcludes.SelectMany(xPath => source.XPathSelectElements(xPath)).ToArray();
            MergeElements(source, target);
        }

        private void MergeElements(XElement source, XElement target)
        {
            if (!excludedFromSource.Contains(source))
            {
                foreach (var sourceElement in source.Elements())
                {
                    if (!excludedFromSource.Contains(sourceElement))
                    {
                        // Only the first target child with this name is matched, so several source
                        // siblings with one name, such as JSON array items, all land on that one
                        // target child.
                        var targetElement = target.Element(sourceElement.Name);
                        if (targetElement == null)
                        {
                            logger.LogMessage($"XmlMerge Adding {GetXPath(sourceElement)}");
                            // A copy is added, without the excluded elements below it.
                            target.Add(WithoutExcluded(sourceElement));
                        }
                        else if (!targetElement.HasElements)
                        {
                            // A target leaf is overwritten, even by a source element that has
                            // children, so source values win.
                            logger.LogMessage($"XmlMerge Replacing {GetXPath(sourceElement)}");
                            targetElement.ReplaceWith(WithoutExcluded(sourceElement));
                        }
                        else
                        {
                            // The target has children here, so it is kept and only the source's
                            // children are merged into it; a source leaf adds nothing.
                            MergeElements(sourceElement, targetElement);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a deep copy without excluded descendants; the XElement constructor ignores the
        /// null left by an excluded child.
        /// </summary>
        private XElement WithoutExcluded(XElement element)
        {
            return new XElement(element.Name, element.Attributes(),
                element.Nodes().Select(node => node is XElement child ? (excludedFromSource.Contains(child) ? null : WithoutExcluded(child)) : node));
        }

        /// <summary>
        /// Joins element names from the top of the tree down, e.g. /root/settings/port, for log
        /// messages only; it holds no position indexes.
        /// </summary>
        private string GetXPath(XElement element)
        {
            var parts = new List<string>();
            for (var current = element; current != null; current = current.Parent)
            {
                parts.Insert(0, current.Name.ToString());
            }

            return "/" + string.Join("/", parts);
        }
    }
}
