/*
 * Attached string property that fills a WPF RichTextBox with RTF text, so the document can be set
 * from a binding. When the value changes, the callback encodes the string as UTF-8 and loads it
 * over the box's whole content.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace seltevan
{
    public class RichTextBoxHelper : DependencyObject
    {
        public static string GetDocumentContent(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentContentProperty);
        }

        public static void SetDocumentContent(DependencyObject obj, string value)
        {
            obj.SetValue(DocumentContentProperty, value);
        }

        // Using a DependencyProperty as the backing store for DocumentContent.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DocumentContentProperty =
            DependencyProperty.RegisterAttached("DocumentContent", typeof(string), typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata(new PropertyChangedCallback((DependencyObject obj, DependencyPropertyChangedEventArgs e) =>
                {
                    // The cast throws if the property is set on anything other than a RichTextBox.
                    RichTextBox rtb = (RichTextBox)obj;

                    string content = GetDocumentContent(rtb);
                    // A null value leaves the current document unchanged.
                    if (content == null) return;

                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                    {
                        stream.Position = 0;
                        // Selecting everything first makes Load replace the whole document rather
                        // than insert at the caret.
                        rtb.SelectAll();
                        rtb.Selection.Load(stream, DataFormats.Rtf);
                    }

                })) { BindsTwoWayByDefault = true });

    }
}
