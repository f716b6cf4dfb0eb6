using System.Linq;

namespace Plotter
{
	using System.Windows;
	using System.Windows.Media;

	public class ColorDecoder : AtomDecoder
	{
		//	The four floating point channels
		DependencyFloat[] channels;
		//	Decoders for the four channels
		AtomDecoder[] decoders;
		
		//	Only way to create this (after how constructor created)
		private ColorDecoder(DependencyObject obj, DependencyProperty prop, object[] metadata) : base(obj, prop)
		{
			// Four independent channel holders in R, G, B, A order.
			channels = Enumerable.Repeat((object)null, 4).Select(nil => new DependencyFloat()).ToArray();
			// Constant channels are set now and dropped, so only streamed channels read from the
			// stream.
			decoders = Repeat.FlattenList(metadata).Zip(channels, (meta, channel) => FloatDecoder.Create(channel, DependencyFloat.ValueProperty, meta)).Where(dec => dec != null).ToArray();
		}
		//	Operations
		public override void Decode(byte[] stream, ref int pos)
		{	//	Forward the decode process to the registered decoders
			// Channels are read before the colour is built, so the colour always reflects this
			// frame.
			foreach (AtomDecoder node in decoders)
				node.Decode(stream, ref pos);
			//	Set value from channels
			SetValue(Color.FromArgb(channels[3].AsByte, channels[0].AsByte, channels[1].AsByte, channels[2].AsByte));
		}
		/// <summary>
		/// Always returns a decoder, even when every channel is constant.
		/// </summary>
		public static AtomDecoder Create(DependencyObject obj, DependencyProperty prop, object[] metadata)
		{	return new ColorDecoder(obj, prop, metadata);
		}
	}
}
