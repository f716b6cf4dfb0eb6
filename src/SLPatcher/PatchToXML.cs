/*
 * Writes a graph of serializable objects as nested XML elements. Each object gets a numeric UID
 * the first time it is met, and any later meeting writes only a Ref element carrying that UID, so
 * shared objects appear once. The constructor starts the document and Close ends and closes it.
 * ProcessNode calls each object's Serialize, which writes attributes through SerializeProperty or
 * Writer and may call ProcessNode again for child objects.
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
	public class PatchToXML
	{
        /// <summary>
        /// Null means no restriction, so IsInScope accepts every node.
        /// </summary>
        private HashSet <XmlSerializable> Scope = null;
        private Dictionary<XmlSerializable, long> SerializedNodes;
        private XmlWriter    writer;
        private long         UID;

		public	      bool       IsInScope(PatchNode node)
		{
		    if (Scope != null && !Scope.Contains(node))
		        return false;

		    return true;
		}
		public XmlWriter Writer {
			get { return writer; }
		}
			
        public PatchToXML(XmlWriter writer, HashSet <XmlSerializable> scope = null) {
            this.writer = writer;
            this.Scope  = scope;
            SerializedNodes = new Dictionary<XmlSerializable,long>();
            UID = 0;
            writer.WriteStartDocument();
        }

        public void Close() {
            writer.WriteEndDocument();
            writer.Close();
        }

        public void SerializeProperty(string propertyName, object value) {
            // Uses value.ToString(), so a null value throws, and numbers follow the current
            // culture rather than the invariant one used for UIDs.
            Writer.WriteAttributeString(propertyName, value.ToString());
        }

        public void ProcessNode (XmlSerializable node) {
            if (SerializedNodes.ContainsKey(node)) {
                Writer.WriteStartElement("Ref");
                Writer.WriteAttributeString("UID", SerializedNodes[node].ToString(CultureInfo.InvariantCulture));
                Writer.WriteEndElement();
                return;
            }
            // UIDs count up from 0 in the order objects are first visited.
            long nodeUID = UID++;
            SerializedNodes.Add(node, nodeUID);
            Writer.WriteStartElement(node.GetType().Name);
            Writer.WriteAttributeString("UID", nodeUID.ToString(CultureInfo.InvariantCulture));

            // The node is registered before Serialize runs, so a path that leads back to it writes
            // a Ref instead of recursing without end.
            node.Serialize(this);
            
            Writer.WriteEndElement();
        }
    }
}
