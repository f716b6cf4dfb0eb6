/*
 * Defines the error report that XmlSerializer reads into objects. An ErrorReport root holds a
 * mixed list of error nodes, and each element name maps to one ErrorNode subclass. Every node
 * keeps its fields in dependency properties, and ErrorBrowser uses SourceFile and SourcePos to
 * find the patch node at fault. SpecializationFailure adds expected and received values and a
 * nested Causes list, which turns the report into a tree. UnityListConverter wraps a single bound
 * value in a one-element list.
 */
namespace SLPatcher
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Xml.Serialization;

    [XmlRoot("ErrorReport")]
    public class ErrorReport
    {
        /// <summary>
        /// The element name decides which subclass is created and added to the list, in document
        /// order; for example, a ParseError element becomes a ParseError. Element names not listed
        /// here are not read into the list.
        /// </summary>
        [XmlElement("SpecializationFailure", typeof(SpecializationFailure))]
        [XmlElement("UserException", typeof(UserException))]
        [XmlElement("FatalFailure", typeof(FatalFailure))]
        [XmlElement("ParseError", typeof(ParseError))]
        public List<object> Errors = new List<object>();
    }

    /// <summary>
    /// Base of every error type, holding the four attributes they all share. Deriving from
    /// DependencyObject gives each property a DependencyProperty store, which its getter and setter
    /// read and write.
    /// </summary>
    public class ErrorNode : DependencyObject
    {
        [XmlAttribute]
        public string SourceFile
        {
            get
            {
                return (string)GetValue(SourceFileProperty);
            }
            set
            {
                SetValue(SourceFileProperty, value);
            }
        }

        /// <summary>
        /// Passed to MainPage.GetErrorNode to find the patch node this error points to. When a node
        /// is selected, ErrorBrowser does this lookup only if SourceFile is the empty string.
        /// </summary>
        [XmlAttribute]
        public int SourcePos
        {
            get
            {
                return (int)GetValue(SourcePosProperty);
            }
            set
            {
                SetValue(SourcePosProperty, value);
            }
        }

        [XmlAttribute]
        public string Message
        {
            get
            {
                return (string)GetValue(MessageProperty);
            }
            set
            {
                SetValue(MessageProperty, value);
            }
        }

        [XmlAttribute]
        public int Code
        {
            get
            {
                return (int)GetValue(CodeProperty);
            }
            set
            {
                SetValue(CodeProperty, value);
            }
        }

        /// <summary>
        /// These are registered with no metadata, so an unset SourceFile or Message reads as null,
        /// and an unset SourcePos or Code reads as 0.
        /// </summary>
        public static readonly DependencyProperty SourceFileProperty =
            DependencyProperty.Register("SourceFile", typeof(string), typeof(ErrorNode), null);

        public static readonly DependencyProperty SourcePosProperty =
            DependencyProperty.Register("SourcePos", typeof(int), typeof(ErrorNode), null);

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(ErrorNode), null);

        public static readonly DependencyProperty CodeProperty =
            DependencyProperty.Register("Code", typeof(int), typeof(ErrorNode), null);
    }


    [XmlRootAttribute("UserException")]
    public class UserException : ErrorNode { }

    [XmlRootAttribute("FatalError")]
    public class FatalFailure : ErrorNode { }

    [XmlRootAttribute("ParseError")]
    public class ParseError : ErrorNode { }

    /// <summary>
    /// A failure with extra Received, Expected and SourceLabel values and a list of causes. Each
    /// cause may itself be a SpecializationFailure, so failures can nest to any depth.
    /// </summary>
    public class SpecializationFailure : ErrorNode
    {
        [XmlAttribute]
        public string Received
        {
            get
            {
                return (string)GetValue(ReceivedProperty);
            }
            set
            {
                SetValue(ReceivedProperty, value);
            }
        }

        /// <summary>
        /// XmlSerializer sets a member named after a property plus Specified to show whether that
        /// attribute was present. It also reads the member when writing, to decide whether to emit
        /// the attribute. XmlIgnore keeps the flag itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool ReceivedSpecified;

        public static readonly DependencyProperty ReceivedProperty =
            DependencyProperty.RegisterAttached("Received", typeof(string), typeof(SpecializationFailure), null);

        [XmlAttribute]
        public string Expected
        {
            get
            {
                return (string)GetValue(ExpectedProperty);
            }
            set
            {
                SetValue(ExpectedProperty, value);
            }
        }
         
        /// <summary>
        /// Uses the same Specified pattern as ReceivedSpecified, but the flag is kept in a
        /// dependency property that defaults to false.
        /// </summary>
        [XmlIgnore]
        public bool ExpectedSpecified
        {
            get
            {
                return (bool)GetValue(ExpectedSpecifiedProperty);
            }
            set
            {
                SetValue(ExpectedSpecifiedProperty, value);
            }
        }

        public static readonly DependencyProperty ExpectedProperty =
            DependencyProperty.RegisterAttached("Expected", typeof(string), typeof(SpecializationFailure), new PropertyMetadata(null));


        [XmlAttribute]
        public string SourceLabel
        {
            get
            {
                return (string)GetValue(SourceLabelProperty);
            }
            set
            {
                SetValue(SourceLabelProperty, value);
            }
        }

        [XmlIgnore]
        public bool SourceLabelSpecified;

        public static readonly DependencyProperty SourceLabelProperty =
            DependencyProperty.RegisterAttached("SourceLabel", typeof(string), typeof(SpecializationFailure), new PropertyMetadata(null));

        public static readonly DependencyProperty ExpandedProperty = DependencyProperty.RegisterAttached("Expanded",typeof(bool),typeof(SpecializationFailure), new PropertyMetadata(false));


        /// <summary>
        /// Causes may hold SpecializationFailure, UserException and FatalFailure items, each
        /// written under its type name as the element name; ParseError is not among them.
        /// </summary>
        [XmlArrayAttribute("Causes")]
        [XmlArrayItemAttribute(typeof(SpecializationFailure))]
        [XmlArrayItemAttribute(typeof(UserException))]
        [XmlArrayItemAttribute(typeof(FatalFailure))]
        public List<object> Causes
        {
            get
            {
                return (List<object>)GetValue(CausesProperty);
            }
            set
            {
                SetValue(CausesProperty, value);
            }
        }



        /// <summary>
        /// Defaults to null, so a failure read without a Causes element has no list, and
        /// SetErrorIndicator skips it.
        /// </summary>
        public static DependencyProperty CausesProperty = DependencyProperty.RegisterAttached("Causes", typeof(List<object>), typeof(SpecializationFailure), new PropertyMetadata(null));

        public static readonly DependencyProperty ExpectedSpecifiedProperty =
            DependencyProperty.Register("ExpectedSpecified", typeof(bool), typeof(SpecializationFailure), new PropertyMetadata(false));
    }

    /// <summary>
    /// Turns one bound value into a one-element list, so a single failure can feed a property that
    /// expects a collection. ConvertBack always throws, so the converter only works for one-way
    /// bindings.
    /// </summary>
    public class UnityListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new List<object> { value };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("Convertback not implemented");
        }
    }
}
