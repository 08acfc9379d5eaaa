// Stands in for Lucene.Net 3.0.3 (not served by the registry): the index names the program calls,
// each handing on to Lucene.Net 4.8 (extern alias L48).
extern alias L48;
using System;
using Lucene.Net.Analysis;
using Lucene.Net.Store;
using L48Index = L48::Lucene.Net.Index;

namespace Lucene.Net.Index
{
    public sealed class Term
    {
        internal readonly L48Index.Term Inner;

        public Term(string field, string text) { Inner = new L48Index.Term(field, text); }
    }

    public class IndexWriter : IDisposable
    {
        /// <summary>Only UNLIMITED is used, so no token limit is applied.</summary>
        public sealed class MaxFieldLength
        {
            public static readonly MaxFieldLength UNLIMITED = new MaxFieldLength();

            private MaxFieldLength() { }
        }

        private readonly L48Index.IndexWriter inner;

        /// <summary>Creates the index if there is none, else appends to it.</summary>
        public IndexWriter(Directory d, Analyzer a, MaxFieldLength mfl) : this(d, a, L48Index.OpenMode.CREATE_OR_APPEND) { }

        /// <summary>create: a new empty index; else append (throws if there is no index).</summary>
        public IndexWriter(Directory d, Analyzer a, bool create, MaxFieldLength mfl)
            : this(d, a, create ? L48Index.OpenMode.CREATE : L48Index.OpenMode.APPEND) { }

        private IndexWriter(Directory d, Analyzer a, L48Index.OpenMode mode)
        {
            var config = new L48Index.IndexWriterConfig(L48::Lucene.Net.Util.LuceneVersion.LUCENE_48, a.Inner);
            config.OpenMode = mode;
            inner = new L48Index.IndexWriter(d.Inner, config);
        }

        public void AddDocument(Lucene.Net.Documents.Document doc) { inner.AddDocument(doc.ToL48()); }

        public void UpdateDocument(Term term, Lucene.Net.Documents.Document doc) { inner.UpdateDocument(term.Inner, doc.ToL48()); }

        public void DeleteDocuments(Term term) { inner.DeleteDocuments(term.Inner); }

        public void DeleteAll() { inner.DeleteAll(); }

        public void Commit() { inner.Commit(); }

        /// <summary>Near-real-time reader: sees this writer's uncommitted adds and deletes.</summary>
        public IndexReader GetReader() { return new IndexReader(L48Index.DirectoryReader.Open(inner, true)); }

        /// <summary>Commits and closes, as 3.0.3 did.</summary>
        public void Dispose() { inner.Dispose(); }
    }

    public class IndexReader : IDisposable
    {
        internal readonly L48Index.DirectoryReader Inner;
        // A reader is a fixed point in time: its deletions and field infos are read once.
        private readonly L48::Lucene.Net.Util.IBits liveDocs;
        internal readonly L48Index.FieldInfos FieldInfos;

        internal IndexReader(L48Index.DirectoryReader inner)
        {
            Inner = inner;
            liveDocs = L48Index.MultiFields.GetLiveDocs(inner);
            FieldInfos = L48Index.MultiFields.GetMergedFieldInfos(inner);
        }

        /// <summary>A reader of the last commit (4.8 readers are all read-only).</summary>
        public static IndexReader Open(Directory directory, bool readOnly)
        {
            return new IndexReader(L48Index.DirectoryReader.Open(directory.Inner));
        }

        public int NumDocs() { return Inner.NumDocs; }

        public int MaxDoc { get { return Inner.MaxDoc; } }

        public bool IsDeleted(int n) { return liveDocs != null && !liveDocs.Get(n); }

        public Lucene.Net.Documents.Document Document(int n)
        {
            return Lucene.Net.Documents.Document.FromL48(Inner.Document(n), FieldInfos);
        }

        /// <summary>The live documents holding the term.</summary>
        public TermDocs TermDocs(Term term)
        {
            return new TermDocs(L48Index.MultiFields.GetTermDocsEnum(Inner, liveDocs, term.Inner.Field, term.Inner.Bytes));
        }

        public void Dispose() { Inner.Dispose(); }
    }

    public sealed class TermDocs
    {
        private readonly L48Index.DocsEnum docs;

        internal TermDocs(L48Index.DocsEnum docs) { this.docs = docs; }

        public bool Next() { return docs != null && docs.NextDoc() != L48::Lucene.Net.Search.DocIdSetIterator.NO_MORE_DOCS; }

        public int Doc { get { return docs.DocID; } }
    }

    public class CheckIndex
    {
        private readonly L48Index.CheckIndex inner;

        public CheckIndex(Directory dir) { inner = new L48Index.CheckIndex(dir.Inner); }

        public Status CheckIndex_Renamed_Method() { return new Status(inner.DoCheckIndex()); }

        public class Status
        {
            public readonly bool clean;
            public readonly bool missingSegments;
            public readonly bool cantOpenSegments;

            internal Status(L48Index.CheckIndex.Status s)
            {
                clean = s.Clean;
                missingSegments = s.MissingSegments;
                cantOpenSegments = s.CantOpenSegments;
            }
        }
    }
}
