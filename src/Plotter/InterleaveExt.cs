/*
 * Yields elements of two sequences alternately, then the rest of the longer one, so [1,2] with
 * [9,8,7] gives 1,9,2,8,7.
 */
using System.Collections.Generic;

namespace Plotter
{
	public static class InterleaveExt
	{
		public static IEnumerable<T> Interleave<T>(this IEnumerable<T> a, IEnumerable<T> b)
		{	IEnumerator<T> ea = a.GetEnumerator(), eb = b.GetEnumerator();
			bool ma = true, mb = true;
			while (ma || mb)
			{	ma = ea.MoveNext();
				mb = eb.MoveNext();
				if (ma)
					yield return ea.Current;
				if (mb)
					yield return eb.Current;
			}
		}
	}
}
