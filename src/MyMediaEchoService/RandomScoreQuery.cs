/*
 * Wraps a query so every match gets a random score, which shuffles the order of results.
 */
using Lucene.Net.Search.Function;
using System;

namespace MyMediaEchoService
{
    public class RandomScoreQuery : CustomScoreQuery
    {
		private Random random = new Random	((int)(DateTime.Now.Ticks & int.MaxValue));
		public RandomScoreQuery(Lucene.Net.Search.Query q) : base(q) { 
         
        }

        public override float CustomScore(int doc, float subQueryScore, float valSrcScore)
        {
			// 0 to 9999 divided by 1000 gives scores from 0.000 to 9.999.
			return random.Next(10000) / 1000f;
        }

	}
}
