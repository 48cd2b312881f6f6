/*
 * One file in a filing system, read plainly or as a zip, written from a stream with size and
 * modified-time hints, and disposed when done.
 */
using System;
using System.IO;

namespace Evlavia.CopyEngine.FilingSystem
{
    // similar to IDisposable but we give time for user to do something with the file and the add more data after closing it locally
    public interface IFile : IDisposable
    {
        Stream OpenReader();
        Stream OpenZip(string password);
        void Write(Stream content, long hintSize, DateTime hintLastModified);
        void Zip(Stream content, string name, long hintsize, DateTime hintLastModified, string password = null);

        string PathName();
    }


}
