/*
 * Lists the colour channels as red, green, blue, alpha, each later scaled by 255 to a byte, since
 * ColorDecoder pairs them in that order with its channels.
 */
namespace Plotter
{
	using System.Windows;
	using System.Xml.Serialization;

	public class RGBA
	{
		//	SPANK THE SERIALIZER!  FOR THE XML GODS!
		[XmlElement("Repeat", typeof(Repeat))]
		[XmlElement("Atom", typeof(Atom))]
		[XmlElement("Invariant", typeof(Invariant))]
		public object[] Channels;

		public AtomDecoder ConstructDecoder(Context c, DependencyObject targetObj, DependencyProperty targetProp)
		{	return ColorDecoder.Create(targetObj, targetProp, Channels);
		}
	}
}
