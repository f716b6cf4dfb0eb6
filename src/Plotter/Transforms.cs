/*
 * Three XML-serializable plot nodes wrap a translate, rotate or scale Transform.
 * ConstructTransform creates the transform, keeps it in a field and registers decoders with the
 * Context; the decoders drive its properties from the node's point, size or first content element.
 * TransformChildren exposes the nested children. Clone shares that source value and clones the
 * children.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Plotter {
    [XmlType(TypeName="Plot.Trans")]
    public class Translate : PlotTransform {
        [XmlElement("Plot.Pt")]
        public Pt pt;
        [XmlElement("Plot.Children")]
        public Children children;
        TranslateTransform Tr;

        public override Plotter.Children TransformChildren { get { return children; } }
        public override Transform ConstructTransform(Context c) {
            Tr = new TranslateTransform();
            // The point registers decoders that drive the transform's X and Y properties from the
            // context.
            pt.ConstructDecoder(c, Tr, TranslateTransform.XProperty, TranslateTransform.YProperty);
            return Tr;
        }

        public override Node Clone()
        {
            var clone = new Translate();
            // The point is shared by reference, while the children are copied through their own
            // Clone.
            clone.pt = pt;
            clone.children = children.Clone();
            return clone;
        }
    }

    [XmlType(TypeName="Plot.Rot")]
    public class Rotate : PlotTransform {
        /// <summary>
        /// The contents array is positional: index 0 holds the angle source (Atom or Invariant) and
        /// index 1 holds the Children.
        /// </summary>
        [XmlElement("Atom", typeof(Atom))]
        [XmlElement("Invariant", typeof(Invariant))]
        [XmlElement("Plot.Children", typeof(Children))]
        public object[] contents;
        RotateTransform Rot;

        /// <summary>
        /// If index 1 is not a Children element, the 'as' cast makes this return null.
        /// </summary>
        public override Plotter.Children TransformChildren { get { return contents[1] as Children; } }
        public override Transform ConstructTransform(Context c) {
            Rot = new RotateTransform();
            // The first content element is handed to FloatDecoder.Create as the source for the
            // rotation angle.
            c.AddDecoder(FloatDecoder.Create(Rot, RotateTransform.AngleProperty, contents[0]));
            return Rot;
        }

        public override Node Clone( )
        {
            var clone = new Rotate();
            // The new array keeps the same angle source and a cloned children element, in the same
            // two-slot order.
            clone.contents = new object[] { contents[0], (contents[1] as Children).Clone() };
            return clone;
        }
    }

    [XmlType(TypeName="Plot.Scl")]
    public class Scale : PlotTransform {
        [XmlElement("Plot.Sz")]
        public Sz sz;
        [XmlElement("Plot.Children")]
        public Children children;
        ScaleTransform Scl;

        public override Plotter.Children TransformChildren { get { return children; } }
        public override Transform ConstructTransform(Context c) {
            Scl = new ScaleTransform();
            // The size registers decoders for ScaleX and ScaleY, matching how Translate uses its
            // point.
            sz.ConstructDecoder(c, Scl, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            return Scl;
        }

        public override Node Clone()
        {
            var clone = new Scale();
            clone.sz = sz;
            clone.children = children.Clone();
            return clone;
        }
    }
}
