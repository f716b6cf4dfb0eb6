using System.Windows;
namespace Plotter
{
	public abstract class AtomDecoder
	{
		//	Operations to be performed
		public abstract void Decode(byte[] stream, ref int pos);

		//	Construct base decoder
		private DependencyObject targetObj;
		private DependencyProperty targetProp;
		/// <summary>
		/// Binds the decoder to one property of one object; every decode writes there.
		/// </summary>
		public AtomDecoder(DependencyObject dep, DependencyProperty prop)
		{	targetObj = dep; targetProp = prop;
		}
		//	Set property value
		protected void SetValue(object val)
		{	targetObj.SetValue(targetProp, val);
		}
	}
}
