// Stands in for Lucene.Net 3.0.3 (not served by the registry): the analysis names the program calls,
// each handing on to Lucene.Net 4.8 (extern alias L48).
extern alias L48;

namespace Lucene.Net.Util
{
    public enum Version { LUCENE_30 }
}

namespace Lucene.Net.Analysis
{
    public abstract class Analyzer
    {
        internal readonly L48::Lucene.Net.Analysis.Analyzer Inner;

        internal Analyzer(L48::Lucene.Net.Analysis.Analyzer inner) { Inner = inner; }

        // 3.0 tokenizing rules (4.8 keeps them under its LUCENE_30 match version).
#pragma warning disable 618
        internal static L48::Lucene.Net.Util.LuceneVersion Match(Lucene.Net.Util.Version v) { return L48::Lucene.Net.Util.LuceneVersion.LUCENE_30; }
#pragma warning restore 618
    }
}

namespace Lucene.Net.Analysis.Standard
{
    public class StandardAnalyzer : Analyzer
    {
        public StandardAnalyzer(Lucene.Net.Util.Version matchVersion)
            : base(new L48::Lucene.Net.Analysis.Standard.StandardAnalyzer(Match(matchVersion))) { }
    }
}
