// Stands in for Lucene.Net 3.0.3 (not served by the registry): the store names the program calls,
// each handing on to Lucene.Net 4.8 (extern alias L48).
extern alias L48;
using System;
using System.IO;

namespace Lucene.Net.Store
{
    public abstract class Directory : IDisposable
    {
        internal readonly L48::Lucene.Net.Store.Directory Inner;

        internal Directory(L48::Lucene.Net.Store.Directory inner) { Inner = inner; }

        public void Dispose() { Inner.Dispose(); }
    }

    public class FSDirectory : Directory
    {
        private FSDirectory(L48::Lucene.Net.Store.Directory inner) : base(inner) { }

        public static FSDirectory Open(DirectoryInfo path)
        {
            return new FSDirectory(L48::Lucene.Net.Store.FSDirectory.Open(path));
        }
    }

    public class RAMDirectory : Directory
    {
        public RAMDirectory() : base(new L48::Lucene.Net.Store.RAMDirectory()) { }
    }
}
