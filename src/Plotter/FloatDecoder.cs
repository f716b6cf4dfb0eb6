using System;
using System.Windows;

namespace Plotter
{
	public class FloatDecoder : AtomDecoder
	{
		//	Cannot use public constructor
		private FloatDecoder(DependencyObject obj, DependencyProperty prop) : base(obj, prop)
		{
		}
		//	Perform Decode operation
		public override void Decode(byte[] stream, ref int pos)
		{	SLPatcher.OsDecoder.DecodeBytes(stream, ref pos, 4);
			// DecodeBytes must advance pos by exactly 4, since the float is read from the four
			// bytes ending at pos.
			double value = BitConverter.ToSingle(stream, pos - 4);
			SetValue(value);
		}
		//	Instead of a valid object, we might get a constant instead!
		public static AtomDecoder Create(DependencyObject obj, DependencyProperty prop, object metadata)
		{	if (metadata is Invariant)
			{	obj.SetValue(prop, (metadata as Invariant).Value);
				// Null tells callers there is nothing to stream for this property.
				return null;
			}
			else if (metadata is Atom && (metadata as Atom).Type == "Float")
				return new FloatDecoder(obj, prop);
			else throw new InvalidOperationException(string.Format("Float decoder doesn't support reading type {0}", (metadata as Atom).Type));
		}
	}
}
