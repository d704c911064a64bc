// A small working Firestore REST v1 (/firestore/v1/projects/{p}/databases/{db}/documents/...):
// get, create (POST with documentId), patch (updateMask.fieldPaths, currentDocument.exists /
// updateTime), delete and list of documents, :runQuery (from, where with field, composite and
// unary filters, orderBy, offset, limit) and :commit (update with updateMask, currentDocument and
// the REQUEST_TIME server-value transform; delete). Values are checked and kept in Firestore's
// typed JSON. Field paths are top-level field names only. Each project id is its own store.
//
// Access follows the rules the app and the Stripe extension work under: customers/{uid}/** only for
// that signed-in user, and its subscriptions/ and payments/ are read-only (the extension alone
// writes them, and it never does here); claimedSubscriptions/{id} can be read when missing or
// owned by the caller, and only created, with the caller as ownerUid. Everything else is open. A
// bearer token that is not a live ID token gets 401 UNAUTHENTICATED, except "Bearer owner", which,
// as in the Firebase emulator, passes every rule: a server writing as the Stripe extension or an
// admin would (tests use it to set a paid state by their own call).
//
// Billing (Stripe extension pattern): a new customers/{uid}/checkout_sessions/{id} document gets a
// url field pointing at {base}/checkout/{id}, a page that says payment is not available. Nothing
// here ever writes a subscription, payment, role or licence.

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

static class Firestore
{
    enum Op { Read, Create, Update, Delete }

    sealed record Write(string Name, bool Delete, JsonObject? Fields, List<string>? Mask, JsonArray? Transforms, bool? Exists, string? UpdateTime);

    public static async Task<IResult> Handle(HttpContext ctx, State st)
    {
        try { return await HandleCore(ctx, st); }
        catch (ApiError e) { return e.ToResult(); }
    }

    static async Task<IResult> HandleCore(HttpContext ctx, State st)
    {
        string path = ctx.Request.Path.Value!["/firestore/v1/".Length..];
        string? verb = null;
        foreach (var v in new[] { ":runQuery", ":commit" })
            if (path.EndsWith(v)) { verb = v; path = path[..^v.Length]; }

        var m = Regex.Match(path, @"^(projects/[^/]+/databases/[^/]+/documents)(?:/(.+))?$");
        if (!m.Success) throw new ApiError(404, "NOT_FOUND", $"Unknown path: {path}");
        string root = m.Groups[1].Value, rel = m.Groups[2].Value.TrimEnd('/');
        string method = ctx.Request.Method;
        string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";

        string? caller = null;
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth[7..].Trim() == Owner)
            caller = Owner;
        else if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth[7..].Trim().Length > 0)
        {
            lock (st) caller = st.UidForIdToken(auth[7..].Trim());
            if (caller == null) throw new ApiError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.");
        }

        JsonObject body = new();
        if (method is "POST" or "PATCH")
        {
            string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                try { body = JsonNode.Parse(text) as JsonObject ?? throw new System.Text.Json.JsonException(); }
                catch (System.Text.Json.JsonException) { throw new ApiError(400, "INVALID_ARGUMENT", "Invalid JSON payload received."); }
            }
        }

        var q = ctx.Request.Query;
        var now = Ts.Now();
        lock (st)
        {
            if (verb == ":commit" && method == "POST" && rel == "")
                return Results.Json(Commit(st, root, caller, body, now, baseUrl));
            if (verb == ":runQuery" && method == "POST" && (rel == "" || rel.Split('/').Length % 2 == 0))
                return Results.Json(RunQuery(st, root, rel, caller, body, now));
            if (verb != null || rel == "") throw new ApiError(400, "INVALID_ARGUMENT", $"Unsupported request: {method} {path}{verb}");

            bool collection = rel.Split('/').Length % 2 == 1;
            if (collection && method == "GET")
                return Results.Json(List(st, root, rel, caller, q["pageSize"], q["pageToken"]));
            if (collection && method == "POST")
            {
                string id = string.IsNullOrEmpty(q["documentId"]) ? State.NewId(20) : q["documentId"].ToString();
                var w = new Write($"{root}/{rel}/{id}", false, Fields(body), null, null, false, null);
                return Results.Json(Apply(st, root, caller, new[] { w }, now, baseUrl)[0].Doc!.ToJson());
            }

            string name = $"{root}/{rel}";
            bool? exists = q["currentDocument.exists"].ToString() switch { "true" => true, "false" => false, _ => null };
            string? updateTime = q["currentDocument.updateTime"].FirstOrDefault();
            if (method == "GET")
            {
                var doc = st.Docs.GetValueOrDefault(name);
                Check(rel, caller, Op.Read, doc?.Fields, null);
                if (doc == null) throw new ApiError(404, "NOT_FOUND", $"Document \"{name}\" not found.");
                return Results.Json(doc.ToJson());
            }
            if (method == "PATCH")
            {
                var mask = q.ContainsKey("updateMask.fieldPaths") ? q["updateMask.fieldPaths"].Select(f => f!.Trim('`')).ToList() : null;
                var w = new Write(name, false, Fields(body), mask, null, exists, updateTime);
                return Results.Json(Apply(st, root, caller, new[] { w }, now, baseUrl)[0].Doc!.ToJson());
            }
            if (method == "DELETE")
            {
                Apply(st, root, caller, new[] { new Write(name, true, null, null, null, exists, updateTime) }, now, baseUrl);
                return Results.Json(new JsonObject());
            }
            throw new ApiError(400, "INVALID_ARGUMENT", $"Unsupported request: {method} {path}");
        }
    }

    static JsonObject Fields(JsonObject body)
    {
        var fields = new JsonObject();
        if (body["fields"] is JsonObject f)
            foreach (var (k, v) in f) fields[k] = Norm(v, $"document.fields[{k}]");
        return fields;
    }

    // Checks one typed value and brings it to the form Firestore stores and returns.
    static JsonObject Norm(JsonNode? value, string at)
    {
        ApiError Bad() => new(400, "INVALID_ARGUMENT", $"Invalid value at '{at}'.");
        if (value is not JsonObject o || o.Count != 1) throw Bad();
        var (kind, x) = o.First();
        // In this stub a geoPointValue is kept as sent, without Firestore's check that latitude is
        // within ±90 and longitude within ±180.
        JsonNode? norm = kind switch
        {
            "nullValue" when x == null || x.ToString() == "NULL_VALUE" => null,
            // The app sends booleans both as JSON booleans and as the strings "true"/"false".
            "booleanValue" when x is JsonValue b && (b.TryGetValue<bool>(out bool bv) || bool.TryParse(b.ToString(), out bv)) => JsonValue.Create(bv),
            "integerValue" when x is JsonValue n && long.TryParse(n.ToString(), out long l) => JsonValue.Create(l.ToString()),
            "doubleValue" when x is JsonValue d && (d.TryGetValue<double>(out _) || x.ToString() is "NaN" or "Infinity" or "-Infinity") => x.DeepClone(),
            "timestampValue" when x is JsonValue t && Ts.Parse(t.ToString()) is DateTime ts => JsonValue.Create(Ts.Format(Ts.Micros(ts))),
            "stringValue" or "bytesValue" or "referenceValue" when x is JsonValue s && s.TryGetValue<string>(out _) => x.DeepClone(),
            "geoPointValue" when x is JsonObject => x.DeepClone(),
            "arrayValue" when x is JsonObject a && (a["values"] is null or JsonArray) =>
                a["values"] is JsonArray vs && vs.Count > 0
                    ? new JsonObject { ["values"] = new JsonArray(vs.Select((v, i) => Norm(v, $"{at}.values[{i}]")).ToArray()) }
                    : new JsonObject(),
            "mapValue" when x is JsonObject mp && (mp["fields"] is null or JsonObject) =>
                mp["fields"] is JsonObject mf && mf.Count > 0
                    ? new JsonObject { ["fields"] = new JsonObject(mf.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)Norm(kv.Value, $"{at}.{kv.Key}")))) }
                    : new JsonObject(),
            _ => throw Bad()
        };
        return new JsonObject { [kind] = norm };
    }

    const string Owner = "owner";

    static void Check(string rel, string? caller, Op op, JsonObject? existing, JsonObject? incoming)
    {
        if (caller == Owner) return;
        var s = rel.Split('/');
        bool ok = s[0] switch
        {
            "customers" when s.Length >= 2 => caller == s[1] && (op == Op.Read || s.Length < 3 || s[2] is not ("subscriptions" or "payments")),
            "claimedSubscriptions" when s.Length >= 2 => op switch
            {
                Op.Read => existing == null || Str(existing, "ownerUid") == caller,
                Op.Create => caller != null && Str(incoming, "ownerUid") == caller,
                _ => false
            },
            _ => true
        };
        if (!ok) throw new ApiError(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
    }

    static string? Str(JsonObject? fields, string key) => (string?)fields?[key]?["stringValue"];

    sealed record Result(Doc? Doc, JsonObject WriteResult);

    // Applies the writes all or none: each is checked against the ones before it, then all are stored.
    static List<Result> Apply(State st, string root, string? caller, IList<Write> writes, DateTime now, string baseUrl)
    {
        var staged = new Dictionary<string, Doc?>();
        var results = new List<Result>();
        foreach (var w in writes)
        {
            if (!w.Name.StartsWith(root + "/") || w.Name[(root.Length + 1)..].Split('/').Length % 2 != 0)
                throw new ApiError(400, "INVALID_ARGUMENT", $"Document name \"{w.Name}\" lacks \"{root}\" or is not a document.");
            string rel = w.Name[(root.Length + 1)..];
            var existing = staged.TryGetValue(w.Name, out var s) ? s : st.Docs.GetValueOrDefault(w.Name);

            if (w.Exists == true && existing == null)
                throw new ApiError(404, "NOT_FOUND", $"No document to {(w.Delete ? "delete" : "update")}: {w.Name}");
            if (w.Exists == false && existing != null)
                throw new ApiError(409, "ALREADY_EXISTS", $"Document already exists: {w.Name}");
            if (w.UpdateTime != null)
            {
                var want = Ts.Parse(w.UpdateTime) ?? throw new ApiError(400, "INVALID_ARGUMENT", $"Invalid value at 'current_document.update_time': {w.UpdateTime}");
                if (existing == null || existing.Updated != want)
                    throw new ApiError(400, "FAILED_PRECONDITION", $"the stored version ({(existing == null ? "none" : Ts.Format(existing.Updated))}) does not match the required base version ({Ts.Format(want)})");
            }

            if (w.Delete)
            {
                Check(rel, caller, Op.Delete, existing?.Fields, null);
                staged[w.Name] = null;
                results.Add(new Result(null, new JsonObject()));
                continue;
            }

            JsonObject fields;
            if (w.Mask == null) fields = (JsonObject)w.Fields!.DeepClone();
            else
            {
                fields = (JsonObject?)existing?.Fields.DeepClone() ?? new JsonObject();
                foreach (var p in w.Mask)
                    if (w.Fields!.ContainsKey(p)) fields[p] = w.Fields[p]!.DeepClone(); else fields.Remove(p);
            }
            var transformResults = new JsonArray();
            // Only REQUEST_TIME transforms are handled here. Firestore also accepts increment,
            // maximum, minimum and array union and removal, and these give 400 in this stub.
            foreach (var t in w.Transforms ?? new JsonArray())
            {
                string fp = ((string?)t?["fieldPath"] ?? "").Trim('`');
                if ((string?)t?["setToServerValue"] != "REQUEST_TIME" || fp == "")
                    throw new ApiError(400, "INVALID_ARGUMENT", $"Field transform not supported by this stand-in: {t?.ToJsonString()}");
                fields[fp] = new JsonObject { ["timestampValue"] = Ts.Format(now) };
                transformResults.Add(new JsonObject { ["timestampValue"] = Ts.Format(now) });
            }
            Check(rel, caller, existing == null ? Op.Create : Op.Update, existing?.Fields, fields);

            // A write that changes nothing keeps the document's updateTime, as in Firestore.
            var doc = existing != null && JsonNode.DeepEquals(existing.Fields, fields)
                ? existing
                : new Doc(w.Name, fields, existing?.Created ?? now, now);
            staged[w.Name] = doc;
            var wr = new JsonObject { ["updateTime"] = Ts.Format(doc.Updated) };
            if (w.Transforms != null) wr["transformResults"] = transformResults;
            results.Add(new Result(doc, wr));
        }

        foreach (var (name, doc) in staged)
        {
            bool created = doc != null && !st.Docs.ContainsKey(name);
            if (doc == null) st.Docs.Remove(name); else st.Docs[name] = doc;
            // The Stripe extension's answer to a new checkout session: a url to pay at, here a page
            // that says payment is not available. The caller's response shows its own write.
            var s = name[(root.Length + 1)..].Split('/');
            if (created && s.Length == 4 && s[0] == "customers" && s[2] == "checkout_sessions")
            {
                var f = (JsonObject)doc!.Fields.DeepClone();
                f["url"] = new JsonObject { ["stringValue"] = $"{baseUrl}/checkout/{Uri.EscapeDataString(s[3])}" };
                st.Docs[name] = doc with { Fields = f, Updated = Ts.Now() };
            }
        }
        st.Save();
        return results;
    }

    static JsonObject Commit(State st, string root, string? caller, JsonObject body, DateTime now, string baseUrl)
    {
        var writes = new List<Write>();
        foreach (var w in body["writes"] as JsonArray ?? new JsonArray())
        {
            var pre = w?["currentDocument"];
            bool? exists = pre?["exists"] is JsonValue e ? e.GetValue<bool>() : null;
            string? updateTime = (string?)pre?["updateTime"];
            if (w?["delete"] is JsonValue del)
                writes.Add(new Write((string)del!, true, null, null, null, exists, updateTime));
            else if (w?["update"] is JsonObject up && up["name"] is JsonValue n)
                writes.Add(new Write((string)n!, false, Fields(up),
                    (w["updateMask"]?["fieldPaths"] as JsonArray)?.Select(p => ((string)p!).Trim('`')).ToList(),
                    w["updateTransforms"] as JsonArray, exists, updateTime));
            else
                throw new ApiError(400, "INVALID_ARGUMENT", $"Write not supported by this stand-in: {w?.ToJsonString()}");
        }
        var results = Apply(st, root, caller, writes, now, baseUrl);
        return new JsonObject
        {
            ["writeResults"] = new JsonArray(results.Select(r => (JsonNode)r.WriteResult).ToArray()),
            ["commitTime"] = Ts.Format(now)
        };
    }

    static JsonObject List(State st, string root, string rel, string? caller, string? pageSize, string? pageToken)
    {
        string prefix = $"{root}/{rel}/";
        var docs = st.Docs.Values
            .Where(d => d.Name.StartsWith(prefix) && !d.Name[prefix.Length..].Contains('/'))
            .OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
        foreach (var d in docs) Check(d.Name[(root.Length + 1)..], caller, Op.Read, d.Fields, null);
        // In this stub the page token is a plain offset, and a token that is not a number starts
        // from the first document. Firestore's tokens are opaque, and it rejects a bad one.
        int skip = int.TryParse(pageToken, out int t) ? t : 0;
        int take = int.TryParse(pageSize, out int size) && size > 0 ? size : int.MaxValue;
        var page = docs.Skip(skip).Take(take).ToList();
        var result = new JsonObject();
        if (page.Count > 0) result["documents"] = new JsonArray(page.Select(d => (JsonNode)d.ToJson()).ToArray());
        if (skip + page.Count < docs.Count) result["nextPageToken"] = (skip + page.Count).ToString();
        return result;
    }

    static JsonArray RunQuery(State st, string root, string parentRel, string? caller, JsonObject body, DateTime now)
    {
        var sq = body["structuredQuery"] as JsonObject ?? throw new ApiError(400, "INVALID_ARGUMENT", "structuredQuery is required.");
        var from = (sq["from"] as JsonArray)?.FirstOrDefault() ?? throw new ApiError(400, "INVALID_ARGUMENT", "from is required.");
        string collectionId = (string?)from["collectionId"] ?? "";
        bool allDescendants = from["allDescendants"] is JsonValue ad && ad.GetValue<bool>();
        string parent = parentRel == "" ? root : $"{root}/{parentRel}";

        var docs = st.Docs.Values.Where(d =>
        {
            if (!d.Name.StartsWith(parent + "/")) return false;
            var s = d.Name[(parent.Length + 1)..].Split('/');
            return s[^2] == collectionId && (allDescendants || s.Length == 2) && Match(d.Fields, sq["where"]);
        });

        var orderBy = (sq["orderBy"] as JsonArray ?? new JsonArray()).Select(o => (
            Field: ((string?)o?["field"]?["fieldPath"] ?? "").Trim('`'),
            Desc: (string?)o?["direction"] == "DESCENDING")).ToList();
        // Documents lacking an orderBy field are left out, as in Firestore; the name breaks ties.
        docs = docs.Where(d => orderBy.All(o => o.Field == "__name__" || d.Fields.ContainsKey(o.Field)));
        var sorted = docs.ToList();
        sorted.Sort((a, b) =>
        {
            foreach (var (field, desc) in orderBy)
            {
                int c = field == "__name__" ? string.CompareOrdinal(a.Name, b.Name) : Order(a.Fields[field], b.Fields[field]);
                if (c != 0) return desc ? -c : c;
            }
            return string.CompareOrdinal(a.Name, b.Name);
        });

        int offset = (int?)sq["offset"] ?? 0;
        int limit = sq["limit"] is JsonObject lo ? (int?)lo["value"] ?? int.MaxValue : (int?)sq["limit"] ?? int.MaxValue;
        var page = sorted.Skip(offset).Take(limit).ToList();
        foreach (var d in page) Check(d.Name[(root.Length + 1)..], caller, Op.Read, d.Fields, null);

        string readTime = Ts.Format(now);
        if (page.Count == 0) return new JsonArray(new JsonObject { ["readTime"] = readTime });
        return new JsonArray(page.Select(d => (JsonNode)new JsonObject { ["document"] = d.ToJson(), ["readTime"] = readTime }).ToArray());
    }

    static bool Match(JsonObject fields, JsonNode? where)
    {
        if (where == null) return true;
        if (where["compositeFilter"] is JsonObject cf)
        {
            var parts = (cf["filters"] as JsonArray ?? new JsonArray()).Select(f => Match(fields, f));
            // In this stub any op other than OR is treated as AND, whereas Firestore rejects an
            // unknown composite operator.
            return (string?)cf["op"] == "OR" ? parts.Any(p => p) : parts.All(p => p);
        }
        if (where["unaryFilter"] is JsonObject uf)
        {
            var v = fields[((string?)uf["field"]?["fieldPath"] ?? "").Trim('`')] as JsonObject;
            bool isNull = v?.ContainsKey("nullValue") == true;
            bool isNan = v?["doubleValue"]?.ToString() == "NaN";
            return (string?)uf["op"] switch
            {
                "IS_NULL" => isNull,
                "IS_NOT_NULL" => v != null && !isNull,
                "IS_NAN" => isNan,
                "IS_NOT_NAN" => v != null && !isNan && !isNull,
                var op => throw new ApiError(400, "INVALID_ARGUMENT", $"Unknown unary operator {op}")
            };
        }
        if (where["fieldFilter"] is JsonObject ff)
        {
            // A document without the field never matches, whatever the operator.
            if (fields[((string?)ff["field"]?["fieldPath"] ?? "").Trim('`')] is not JsonObject v) return false;
            var value = Norm(ff["value"], "structured_query.where.value");
            var list = (value["arrayValue"]?["values"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
            var items = (v["arrayValue"]?["values"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
            int? c = Compare(v, value);
            return (string?)ff["op"] switch
            {
                "EQUAL" => c == 0,
                "NOT_EQUAL" => c != 0 && !v.ContainsKey("nullValue"),
                "LESS_THAN" => c < 0,
                "LESS_THAN_OR_EQUAL" => c <= 0,
                "GREATER_THAN" => c > 0,
                "GREATER_THAN_OR_EQUAL" => c >= 0,
                "ARRAY_CONTAINS" => items.Any(i => Compare(i, value) == 0),
                "ARRAY_CONTAINS_ANY" => items.Any(i => list.Any(x => Compare(i, x) == 0)),
                "IN" => list.Any(x => Compare(v, x) == 0),
                "NOT_IN" => !v.ContainsKey("nullValue") && !list.Any(x => Compare(v, x) == 0),
                var op => throw new ApiError(400, "INVALID_ARGUMENT", $"Unknown field operator {op}")
            };
        }
        throw new ApiError(400, "INVALID_ARGUMENT", $"Filter not supported: {where.ToJsonString()}");
    }

    // Firestore's order of value kinds, used to sort across kinds.
    static int Rank(JsonObject v) => v.First().Key switch
    {
        "nullValue" => 0, "booleanValue" => 1, "integerValue" or "doubleValue" => 2, "timestampValue" => 3,
        "stringValue" => 4, "bytesValue" => 5, "referenceValue" => 6, "geoPointValue" => 7, "arrayValue" => 8, _ => 9
    };

    static int Order(JsonNode? a, JsonNode? b)
    {
        var (x, y) = ((JsonObject)a!, (JsonObject)b!);
        // In this stub, arrays, maps and geo points of one kind are ordered by their JSON text.
        // Firestore orders arrays element by element and geo points by latitude, then longitude.
        return Compare(x, y) ?? Rank(x).CompareTo(Rank(y)) switch { 0 => string.CompareOrdinal(x.ToJsonString(), y.ToJsonString()), var r => r };
    }

    // Compares two values of the same kind (numbers together); null when the kinds differ, so a
    // range filter never matches across kinds.
    static int? Compare(JsonObject a, JsonObject b)
    {
        if (Rank(a) != Rank(b)) return null;
        var (ka, va) = a.First();
        var (_, vb) = b.First();
        // In this stub numbers are compared as doubles, so different integers beyond 2^53 can
        // compare equal. Firestore compares them exactly.
        return Rank(a) switch
        {
            0 => 0,
            1 => ((bool)va!).CompareTo((bool)vb!),
            2 => double.Parse(va!.ToString(), System.Globalization.CultureInfo.InvariantCulture)
                .CompareTo(double.Parse(vb!.ToString(), System.Globalization.CultureInfo.InvariantCulture)),
            3 => Ts.Parse((string?)va)!.Value.CompareTo(Ts.Parse((string?)vb)!.Value),
            4 or 5 or 6 => string.CompareOrdinal((string?)va, (string?)vb),
            _ => JsonNode.DeepEquals(va, vb) ? 0 : null
        };
    }
}
