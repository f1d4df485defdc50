/*
 * Adapts a StreamWriter opened on a path into a TextWriter that also implements IStreamWriter,
 * passing character writes, flushing, encoding and disposal to the inner writer.
 */
using System.IO;
using System.Text;

namespace seltevan.Wrappers
{
    public class StreamWriterWrap : TextWriter, IStreamWriter
    {
        #region Constructors

        public StreamWriterWrap(string path, bool append)
        {
            this.Initialize(path, append);
        }

        #endregion

        public void Initialize(string path, bool append)
        {
            this.StreamWriterInstance = new StreamWriter(path, append);
        }

        public StreamWriter StreamWriterInstance { get; private set; }

        public override Encoding Encoding
        {
            get { return this.StreamWriterInstance.Encoding; }
        }

        public Stream BaseStream
        {
            get { return this.StreamWriterInstance.BaseStream; }
        }

        /// <summary>
        /// This is the only Write override, so the inherited TextWriter string and formatted writes
        /// end up here one character at a time.
        /// </summary>
        public override void Write(char value)
        {
            this.StreamWriterInstance.Write(value);
        }

        public override void Flush()
        {
            this.StreamWriterInstance.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // The inner writer and its file are released only on explicit disposal, not during
            // finalization.
            if (disposing)
                this.StreamWriterInstance.Dispose();
            base.Dispose(disposing);
        }
    }
}
