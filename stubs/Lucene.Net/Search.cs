// Stands in for Lucene.Net 3.0.3 (not served by the registry): the search names the program calls,
// each handing on to Lucene.Net 4.8 (extern alias L48).
extern alias L48;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Index;
using L48Search = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public abstract class Query
    {
        internal L48Search.Query Inner;

        internal Query(L48Search.Query inner) { Inner = inner; }
    }

    /// <summary>A query built by QueryParser.</summary>
    internal sealed class ParsedQuery : Query
    {
        internal ParsedQuery(L48Search.Query inner) : base(inner) { }
    }

    public class TermQuery : Query
    {
        public TermQuery(Term term) : base(new L48Search.TermQuery(term.Inner)) { }
    }

    public class WildcardQuery : Query
    {
        public WildcardQuery(Term term) : base(new L48Search.WildcardQuery(term.Inner)) { }
    }

    public enum Occur { MUST, SHOULD, MUST_NOT }

    public class BooleanClause
    {
        internal readonly L48Search.BooleanClause Inner;

        internal BooleanClause(L48Search.BooleanClause inner) { Inner = inner; }
    }

    public class BooleanQuery : Query
    {
        public BooleanQuery() : base(new L48Search.BooleanQuery()) { }

        public void Add(Query query, Occur occur)
        {
            ((L48Search.BooleanQuery)Inner).Add(query.Inner, occur == Occur.MUST ? L48Search.Occur.MUST : occur == Occur.SHOULD ? L48Search.Occur.SHOULD : L48Search.Occur.MUST_NOT);
        }

        public List<BooleanClause> Clauses
        {
            // Each read builds a new list of new wrappers, so adding to or removing from it leaves
            // the query unchanged, unlike Lucene.Net 3.0.3, whose Clauses is the query's own list.
            get { return ((L48Search.BooleanQuery)Inner).Clauses.Select(c => new BooleanClause(c)).ToList(); }
        }
    }

    /// <summary>Only ever passed as null: the program makes no filters.</summary>
    public abstract class Filter
    {
        internal Filter() { }
    }

    public class SortField
    {
        public const int STRING = 3;
        public const int INT = 4;

        internal readonly L48Search.SortField Inner;

        public SortField(string field, int type) : this(field, type, false) { }

        /// <summary>INT reads the field's terms as whole numbers (fields indexed as text like "12").</summary>
        public SortField(string field, int type, bool reverse)
        {
            // Any type other than INT sorts as STRING here, whereas Lucene 3.0.3 gives FLOAT,
            // LONG, DOUBLE and its other types their own orders.
            Inner = new L48Search.SortField(field, type == INT ? L48Search.SortFieldType.INT32 : L48Search.SortFieldType.STRING, reverse);
        }
    }

    public class Sort
    {
        internal readonly L48Search.Sort Inner;

        public Sort(params SortField[] fields) { Inner = new L48Search.Sort(fields.Select(f => f.Inner).ToArray()); }
    }

    public class ScoreDoc
    {
        internal ScoreDoc(int doc, float score) { Doc = doc; Score = score; }

        public int Doc { get; private set; }

        public float Score { get; private set; }
    }

    public class TopDocs
    {
        internal TopDocs(L48Search.TopDocs docs)
        {
            TotalHits = docs.TotalHits;
            ScoreDocs = docs.ScoreDocs.Select(d => new ScoreDoc(d.Doc, d.Score)).ToArray();
        }

        public int TotalHits { get; private set; }

        public ScoreDoc[] ScoreDocs { get; private set; }
    }

    public class IndexSearcher : System.IDisposable
    {
        private readonly IndexReader reader;
        private readonly L48Search.IndexSearcher inner;

        public IndexSearcher(IndexReader r)
        {
            reader = r;
            inner = new L48Search.IndexSearcher(r.Inner);
        }

        public TopDocs Search(Query query, int n) { return new TopDocs(inner.Search(query.Inner, n)); }

        /// <summary>
        /// The filter is dropped here and in the sorted overload below, which always passes null,
        /// whereas Lucene 3.0.3 applies a given filter to the hits.
        /// </summary>
        public TopDocs Search(Query query, Filter filter, int n) { return new TopDocs(inner.Search(query.Inner, null, n)); }

        /// <summary>With a null sort the hits come in relevance order.</summary>
        public TopDocs Search(Query query, Filter filter, int n, Sort sort)
        {
            return sort == null ? Search(query, filter, n) : new TopDocs(inner.Search(query.Inner, null, n, sort.Inner));
        }

        public Lucene.Net.Documents.Document Doc(int n)
        {
            return Lucene.Net.Documents.Document.FromL48(inner.Doc(n), reader.FieldInfos);
        }

        /// <summary>Leaves the reader open, as 3.0.3 did for a searcher made over a reader.</summary>
        public void Dispose() { }
    }
}

namespace Lucene.Net.Search.Function
{
    using L48Queries = L48::Lucene.Net.Queries;

    /// <summary>Scores each hit of the sub-query by CustomScore (per segment document number, sub-query score, 1).</summary>
    public class CustomScoreQuery : Query
    {
        public CustomScoreQuery(Query subQuery) : base(null)
        {
            Inner = new Scored(subQuery.Inner, this);
        }

        public virtual float CustomScore(int doc, float subQueryScore, float valSrcScore)
        {
            return subQueryScore * valSrcScore;
        }

        private sealed class Scored : L48Queries.CustomScoreQuery
        {
            private readonly CustomScoreQuery owner;

            public Scored(L48Search.Query subQuery, CustomScoreQuery owner) : base(subQuery) { this.owner = owner; }

            protected override L48Queries.CustomScoreProvider GetCustomScoreProvider(L48::Lucene.Net.Index.AtomicReaderContext context)
            {
                return new Provider(context, owner);
            }
        }

        private sealed class Provider : L48Queries.CustomScoreProvider
        {
            private readonly CustomScoreQuery owner;

            public Provider(L48::Lucene.Net.Index.AtomicReaderContext context, CustomScoreQuery owner) : base(context) { this.owner = owner; }

            public override float CustomScore(int doc, float subQueryScore, float valSrcScore)
            {
                return owner.CustomScore(doc, subQueryScore, valSrcScore);
            }
        }
    }
}
