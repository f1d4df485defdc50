/*
 * Attached property that holds RTF as a string and loads it into a RichTextBox whenever the value
 * changes, replacing the whole document.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace seltevan.Views {
    public class RichTextBoxHelper : DependencyObject {

        public static readonly DependencyProperty DocumentContentProperty =
            DependencyProperty.RegisterAttached("DocumentContent", typeof(string), typeof(RichTextBoxHelper),
            new FrameworkPropertyMetadata()
            {
                BindsTwoWayByDefault = true,
                PropertyChangedCallback = (obj, e) => {
                    // The cast throws if the property is attached to anything other than a
                    // RichTextBox.
                    var richTextBox = (RichTextBox)obj;

                    var rtf = GetDocumentContent(richTextBox);
                    // A null value leaves the current document as it is instead of clearing it.
                    if (rtf == null)
                        return;
                    // The RTF string is turned into UTF-8 bytes because Selection.Load reads from
                    // a stream.
                    using (var stream = new MemoryStream( Encoding.UTF8.GetBytes(rtf) )) {
                        stream.Position = 0;
                        // Selecting everything first makes Load replace the entire content rather
                        // than insert at the caret.
                        richTextBox.SelectAll();
                        richTextBox.Selection.Load(stream, DataFormats.Rtf);
                    }
                }
            });

        public static string GetDocumentContent(DependencyObject obj) {
            return (string)obj.GetValue(DocumentContentProperty);
        }

        public static void SetDocumentContent(DependencyObject obj, string value) {
            obj.SetValue(DocumentContentProperty, value);
        }
    }
}
