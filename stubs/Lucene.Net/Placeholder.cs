namespace Lucene.Net { }
