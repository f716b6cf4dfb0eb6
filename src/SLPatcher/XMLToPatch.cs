/*
 * Rebuilds objects from XML written with the UID and Ref scheme. Each element is instantiated by
 * treating its name as a type in the SLPatcher namespace, recorded under its UID, and asked to
 * restore itself from its own subtree. A Ref element returns the object already recorded under its
 * UID. Once Restore returns, Completed runs RestoreComplete on every restored object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;

using System.Windows.Resources;

namespace SLPatcher
{
    public interface XmlSerializable
    {
        void Serialize(PatchToXML archivist);
        void Restore(XMLToPatch archivist, XmlReader node);
        void RestoreComplete(XMLToPatch archivist);
    }

    public class XMLToPatch
    {
        private Dictionary<long, object> Restored;
        private MainPage gui;

        public double LeftOffset = 0;
        public double TopOffset = 0;

        public MainPage GUI {
            get { return gui; }
        }

        public XMLToPatch(MainPage g)
        {
            gui = g;
        }

        public IEnumerable<object> Restore(XmlReader reader)
        {
            Restored = new Dictionary<long, object>();

            // MoveToContent lands on the root element, and the first Read steps inside it, so the
            // root is not restored itself; each of its child elements is.
            reader.MoveToContent();

            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    RestoreNode(reader);
                }
            }

            return Restored.Values;
        }

        public void Completed() {
            foreach (XmlSerializable s in Restored.Values.OfType<XmlSerializable>())
                s.RestoreComplete(this);
        }

        public object RestoreNode(XmlReader topnode) {
            // Closing this subtree reader leaves the outer reader at the end of the element, so
            // the loop in Restore moves on to the next sibling.
            XmlReader reader = topnode.ReadSubtree();
            reader.Read();
            
            long uid = long.Parse(reader.GetAttribute("UID"), CultureInfo.InvariantCulture);
            object n = null;
            if (reader.Name == "Ref") {
                // Resolves only if the UID was restored earlier in document order; otherwise the
                // lookup throws.
                n = Restored[uid];
            } else {
                n = Activator.CreateInstance(System.Type.GetType("SLPatcher." + reader.Name));
                // Recorded before Restore so that a Ref inside the object's own subtree resolves
                // to it.
                Restored.Add(uid, n);
                (n as XmlSerializable).Restore(this, reader);
            }
            reader.Close();
            return n;
        }
    }
}
