/*
 * Defines output targets for a reactive graph. Each target gives a label and wraps a function into
 * a list of tokens, and only the plot provider carries state to save. The audio, console and
 * user-function providers serialize nothing, and the user-function list is empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Xml;

namespace SLPatcher
{
    public class AudioGraphProvider : ReactiveGraphProvider, XmlSerializable {		
		public string Label() { return "Audio-Output"; }
		public List<string> Format(string function) { return new List<string> { "audio-out", function }; }
		public void Serialize(PatchToXML archive) { }
		public void Restore(XMLToPatch archive, XmlReader xml) { }
		public void RestoreComplete(XMLToPatch a) { }
	}

    public class ConsoleOutProvider : ReactiveGraphProvider, XmlSerializable { 
	    public string Label() { return "Console-Output"; }
	    public List<string> Format(string function) { return new List<string> { "remote-console", "out", function }; }
		public void Serialize(PatchToXML archive) { }
		public void Restore(XMLToPatch archive, XmlReader xml) { }
		public void RestoreComplete(XMLToPatch a) { }
	}

    public class UserFunctionProvider : ReactiveGraphProvider, XmlSerializable {
		public string Label() { return "User-Function"; }
		public List<string> Format(string function) { return new List<string> { }; }
		public void Serialize(PatchToXML archive) { }
		public void Restore(XMLToPatch archive, XmlReader xml) { }
		public void RestoreComplete(XMLToPatch a) { }		
	}

	public class CustomPlotProvider : ReactiveGraphProvider, XmlSerializable {
		private PlotCanvas plot;
		public string Label() { return "Plot-Output"; }
		
		public CustomPlotProvider() { plot = null; }
		/// <summary>
		/// The first parameter becomes the plot; anything other than a PlotCanvas leaves it null.
		/// </summary>
		public CustomPlotProvider(object[] parameters) {plot = parameters[0] as PlotCanvas;}

		/// <summary>
		/// Needs a plot. With MethodPath /GUI/ns/plot0 the list is remote-metadataclient,
		/// /GUI/ns/plot0/typeinfo, /GUI/ns/plot0, then the function.
		/// </summary>
		public List<string> Format(string function) {
			return new List<string> { "remote-metadataclient", plot.MethodPath + "/typeinfo", plot.MethodPath, function };
        }
        public void Serialize(PatchToXML archive) {
			archive.ProcessNode(this.plot);
        }
		public virtual void Restore(XMLToPatch archive, XmlReader xml) {
			// The plot is read back from the first child element, matching what Serialize writes.
			if (xml.Read() && xml.NodeType == XmlNodeType.Element) {
				plot = archive.RestoreNode(xml) as PlotCanvas;
			}
        }
		public void RestoreComplete(XMLToPatch a) { }
    }

}
