/*
 * Disposable writer abstraction exposing only its underlying Stream.
 */
namespace seltevan.Wrappers
{
    using System;
    using System.IO;

    public interface IStreamWriter : IDisposable
    {
        Stream BaseStream { get; }
    }
}
