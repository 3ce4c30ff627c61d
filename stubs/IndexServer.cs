// Stand-in for the index server of the index server clouds: each cloud's cores hold documents
// (field to value) and a schema. Update, delete by id or query, and select with Solr-style
// parameters answered as Solr-style JSON text. Matching the documents is handed to Lucene.Net.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using com.pelvevel.biz.sea;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Stubs
{
    public class IndexServer
    {
        public static IndexServer Instance { get; } = new IndexServer();

        private readonly ConcurrentDictionary<string, Core> cores = new ConcurrentDictionary<string, Core>();

        public Core CreateCore(int cloudId, string name)
        {
            return cores.GetOrAdd(cloudId + "/" + name, key => new Core(name));
        }

        public Core GetCore(int cloudId, string name)
        {
            return cores.TryGetValue(cloudId + "/" + name, out var core) ? core : null;
        }

        public bool DeleteCore(int cloudId, string name)
        {
            return cores.TryRemove(cloudId + "/" + name, out _);
        }
    }

    public class Core
    {
        private const LuceneVersion Version = LuceneVersion.LUCENE_48;
        private const string Source = "_source", AllText = "_text_";
        /// <summary>
        /// The index lives only in process memory and is gone when the process ends, unlike Solr,
        /// which keeps each core's index on disk.
        /// </summary>
        private readonly RAMDirectory directory = new RAMDirectory();
        private readonly IndexWriter writer;

        public string Name { get; }

        public ConcurrentDictionary<string, SchemaField> Schema { get; } = new ConcurrentDictionary<string, SchemaField>();

        public ConcurrentDictionary<string, JsonNode> FieldTypes { get; } = new ConcurrentDictionary<string, JsonNode>();

        // When documents were indexed, and how many.
        public ConcurrentQueue<(DateTime time, int count)> UpdateLog { get; } = new ConcurrentQueue<(DateTime, int)>();

        public long SizeInBytes => directory.GetSizeInBytes();

        public Core(string name)
        {
            Name = name;
            Schema["id"] = new SchemaField { name = "id", type = "string" };
            writer = new IndexWriter(directory, new IndexWriterConfig(Version, new StandardAnalyzer(Version)));
            writer.Commit();
        }

        // String fields match whole values; all others are analyzed text.
        private Analyzer Analyzer()
        {
            var exact = Schema.Values.Where(f => f.type == "string").ToDictionary(f => f.name, f => (Analyzer)new KeywordAnalyzer());
            return new PerFieldAnalyzerWrapper(new StandardAnalyzer(Version), exact);
        }

        public void Update(IEnumerable<JsonObject> docs)
        {
            lock (writer)
            {
                var analyzer = Analyzer();
                int count = 0;
                foreach (var doc in docs)
                {
                    count++;
                    // A document without an id gets a new GUID here, whereas Solr rejects a
                    // document that lacks its unique key unless the core's update chain assigns
                    // one.
                    doc["id"] ??= Guid.NewGuid().ToString();
                    var fields = new Document { new StringField("id", doc["id"].ToString(), Field.Store.NO), new StoredField(Source, doc.ToJsonString()) };
                    foreach (var pair in doc.Where(p => p.Key != "id"))
                    {
                        foreach (var value in Values(pair.Value))
                        {
                            fields.Add(new TextField(pair.Key, value, Field.Store.NO));
                            fields.Add(new TextField(AllText, value, Field.Store.NO));
                        }
                    }
                    writer.UpdateDocument(new Term("id", doc["id"].ToString()), fields, analyzer);
                }
                writer.Commit();
                UpdateLog.Enqueue((DateTime.UtcNow, count));
            }
        }

        public void DeleteById(IEnumerable<string> ids)
        {
            lock (writer)
            {
                writer.DeleteDocuments(ids.Select(id => new Term("id", id)).ToArray());
                writer.Commit();
            }
        }

        public void DeleteByQuery(string query)
        {
            lock (writer)
            {
                writer.DeleteDocuments(Parse(query, AllText));
                writer.Commit();
            }
        }

        public int NumDocs
        {
            get
            {
                using (var reader = DirectoryReader.Open(directory)) return reader.NumDocs;
            }
        }

        // The number of documents, and for each indexed field the number of documents that hold it.
        public (int numDocs, Dictionary<string, int> fields) Luke()
        {
            using (var reader = DirectoryReader.Open(directory))
            {
                var fields = MultiFields.GetFields(reader)?.Where(f => f != AllText).ToDictionary(f => f, f => reader.GetDocCount(f));
                return (reader.NumDocs, fields ?? new Dictionary<string, int>());
            }
        }

        public void Optimize()
        {
            lock (writer)
            {
                writer.ForceMerge(1);
                writer.Commit();
            }
        }

        // The documents that q and every fq match, sorted, paged by start and rows, with the fl
        // fields and the facet.field counts, as the JSON text of a Solr select answer.
        public string Select(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var given = parameters.ToLookup(p => p.Key, p => p.Value);
            string Param(string name, string fallback) => given[name].LastOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? fallback;
            string df = Param("df", AllText);
            var query = new BooleanQuery { { Parse(Param("q", "*:*"), df), Occur.MUST } };
            foreach (var fq in given["fq"].Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                query.Add(Parse(fq, df), Occur.MUST);
            }
            List<JsonObject> docs;
            using (var reader = DirectoryReader.Open(directory))
            {
                var searcher = new IndexSearcher(reader);
                docs = searcher.Search(query, Math.Max(1, reader.MaxDoc)).ScoreDocs
                    .Select(hit => JsonNode.Parse(searcher.Doc(hit.Doc).Get(Source)).AsObject()).ToList();
            }
            docs = Sort(docs, Param("sort", ""));
            int start = int.Parse(Param("start", "0")), rows = int.Parse(Param("rows", "10"));
            var fl = Param("fl", "*").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var page = docs.Skip(start).Take(rows).Select(d => fl.Contains("*") ? d : new JsonObject(d.Where(p => fl.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))));
            // QTime is always 0 here, where Solr reports the time the request took. The params
            // object echoes only the last value of each parameter, where Solr gives a repeated
            // parameter as an array.
            var answer = new JsonObject
            {
                ["responseHeader"] = new JsonObject { ["status"] = 0, ["QTime"] = 0, ["params"] = new JsonObject(given.Select(g => KeyValuePair.Create(g.Key, (JsonNode)g.Last()))) },
                ["response"] = new JsonObject { ["numFound"] = docs.Count, ["start"] = start, ["docs"] = new JsonArray(page.ToArray<JsonNode>()) },
            };
            if (given["facet.field"].Any())
            {
                var facets = new JsonObject();
                foreach (var field in given["facet.field"])
                {
                    // This counts whole stored values, where Solr counts indexed terms, so an
                    // analyzed text field would facet by its words there. facet.limit,
                    // facet.mincount and facet.sort are ignored here.
                    var counts = docs.SelectMany(d => Values(d[field])).GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal);
                    facets[field] = new JsonArray(counts.SelectMany(g => new JsonNode[] { g.Key, g.Count() }).ToArray());
                }
                answer["facet_counts"] = new JsonObject { ["facet_fields"] = facets };
            }
            return answer.ToJsonString();
        }

        // Documents sorted by a Solr sort ("field [asc|desc], ..."); score keeps their order.
        public static List<JsonObject> Sort(List<JsonObject> docs, string sort)
        {
            var comparer = Comparer<string>.Create(CompareValues);
            foreach (var clause in sort.Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var parts = clause.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Func<JsonObject, string> key = d => Values(d[parts[0]]).FirstOrDefault();
                bool descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                // A score clause changes nothing in either direction, unlike Solr, where score asc
                // reverses the relevance order.
                docs = parts[0] == "score" ? docs : (descending ? docs.OrderByDescending(key, comparer) : docs.OrderBy(key, comparer)).ToList();
            }
            return docs;
        }

        // A query of MUST_NOT clauses alone matches every document but those, as in Solr.
        private Query Parse(string query, string defaultField)
        {
            var parser = new QueryParser(Version, defaultField, Analyzer()) { AllowLeadingWildcard = true };
            var parsed = parser.Parse(query);
            if (parsed is BooleanQuery clauses && clauses.Clauses.Count > 0 && clauses.Clauses.All(c => c.Occur == Occur.MUST_NOT))
            {
                clauses.Add(new MatchAllDocsQuery(), Occur.MUST);
            }
            return parsed;
        }

        private static IEnumerable<string> Values(JsonNode node)
        {
            if (node is JsonArray array) return array.SelectMany(Values);
            if (node == null) return Enumerable.Empty<string>();
            return new[] { node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString() };
        }

        private static int CompareValues(string a, string b)
        {
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
