// Stands in for Lucene.Net 3.0.3 (not served by the registry): the document names the program calls,
// each handing on to Lucene.Net 4.8 (extern alias L48).
extern alias L48;
using System;
using System.Collections.Generic;
using L48Index = L48::Lucene.Net.Index;

namespace Lucene.Net.Documents
{
    public class Document
    {
        private readonly List<Field> fields = new List<Field>();

        public void Add(Field field) { fields.Add(field); }

        /// <summary>The first field of that name, or null.</summary>
        public Field GetField(string name) { return fields.Find(f => f.Name == name); }

        public IList<Field> GetFields() { return fields; }

        /// <summary>Removes the first field of that name.</summary>
        public void RemoveField(string name)
        {
            int i = fields.FindIndex(f => f.Name == name);
            if (i >= 0) fields.RemoveAt(i);
        }

        public string Get(string name)
        {
            var f = GetField(name);
            return f == null ? null : f.StringValue;
        }

        internal L48::Lucene.Net.Documents.Document ToL48()
        {
            var d = new L48::Lucene.Net.Documents.Document();
            foreach (var f in fields) d.Add(f.ToL48());
            return d;
        }

        /// <summary>
        /// A stored document read back from the index. As in 3.0.3 its fields keep how their name is
        /// indexed (taken from the index's field infos), so a document read, changed and written again
        /// (UpdateDocument) is indexed as before.
        /// </summary>
        internal static Document FromL48(L48::Lucene.Net.Documents.Document stored, L48Index.FieldInfos infos)
        {
            var d = new Document();
            foreach (var f in stored.Fields)
            {
                d.Add(new Field(f.Name, f.GetStringValue(), Field.Store.YES, Field.IndexOf(infos.FieldInfo(f.Name))));
            }
            return d;
        }
    }

    public class Field
    {
        public enum Store { YES, NO }

        public enum Index { NO, ANALYZED, NOT_ANALYZED, NOT_ANALYZED_NO_NORMS }

        private readonly Store store;
        private readonly Index index;
        private string value;

        public Field(string name, string value, Store store, Index index)
        {
            Name = name;
            this.value = value;
            this.store = store;
            this.index = index;
        }

        public string Name { get; private set; }

        public string StringValue { get { return value; } }

        public void SetValue(string value) { this.value = value; }

        // 4.8 keeps no "tokenized" flag per field, so it is carried in the index options: analyzed
        // fields keep positions, untokenized ones (one term per value) only frequencies.
        private static readonly L48::Lucene.Net.Documents.FieldType[] types = new L48::Lucene.Net.Documents.FieldType[8];

        static Field()
        {
            foreach (Store s in Enum.GetValues(typeof(Store)))
                foreach (Index i in Enum.GetValues(typeof(Index)))
                {
                    var type = new L48::Lucene.Net.Documents.FieldType();
                    type.IsStored = s == Store.YES;
                    type.IsIndexed = i != Index.NO;
                    if (type.IsIndexed)
                    {
                        type.IsTokenized = i == Index.ANALYZED;
                        type.OmitNorms = i == Index.NOT_ANALYZED_NO_NORMS;
                        type.IndexOptions = i == Index.ANALYZED ? L48Index.IndexOptions.DOCS_AND_FREQS_AND_POSITIONS : L48Index.IndexOptions.DOCS_AND_FREQS;
                    }
                    type.Freeze();
                    types[(int)s * 4 + (int)i] = type;
                }
        }

        internal L48::Lucene.Net.Documents.Field ToL48()
        {
            return new L48::Lucene.Net.Documents.Field(Name, value, types[(int)store * 4 + (int)index]);
        }

        internal static Index IndexOf(L48Index.FieldInfo info)
        {
            if (info == null || !info.IsIndexed) return Index.NO;
            if (info.IndexOptions >= L48Index.IndexOptions.DOCS_AND_FREQS_AND_POSITIONS) return Index.ANALYZED;
            return info.OmitsNorms ? Index.NOT_ANALYZED_NO_NORMS : Index.NOT_ANALYZED;
        }
    }

    public static class DateTools
    {
        public enum Resolution { SECOND }

        public static string DateToString(DateTime date, Resolution resolution)
        {
            return L48::Lucene.Net.Documents.DateTools.DateToString(date, L48::Lucene.Net.Documents.DateResolution.SECOND);
        }

        /// <summary>Local time, as DateToString was given (4.8 writes UTC and reads it back unconverted).</summary>
        public static DateTime StringToDate(string dateString)
        {
            return DateTime.SpecifyKind(L48::Lucene.Net.Documents.DateTools.StringToDate(dateString), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
