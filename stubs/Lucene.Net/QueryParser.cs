// Stands in for Lucene.Net 3.0.3 (not served by the registry): the query parser the program calls,
// handing on to Lucene.Net 4.8's classic QueryParser (extern alias L48).
extern alias L48;
using Lucene.Net.Analysis;
using Lucene.Net.Search;

namespace Lucene.Net.QueryParsers
{
    public class QueryParser
    {
        private readonly L48::Lucene.Net.QueryParsers.Classic.QueryParser inner;

        public QueryParser(Lucene.Net.Util.Version matchVersion, string field, Analyzer analyzer)
        {
            inner = new L48::Lucene.Net.QueryParsers.Classic.QueryParser(Analyzer.Match(matchVersion), field, analyzer.Inner);
            // "word~" as in 3.0: minimum similarity 0.5 (4.8 turns it into at most 2 edits).
            inner.FuzzyMinSim = 0.5f;
        }

        public Query Parse(string query) { return new ParsedQuery(inner.Parse(query)); }
    }
}
