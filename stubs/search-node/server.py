#!/usr/bin/env python3
# Stand-in for an OpenSearch / Elasticsearch 7.x search node, which is not available here.
# It is NOT the real product: one in-memory node that answers only the REST calls the NEST 7.17.5
# client makes for src/Store.Modules.CloudProduct (OpenSearchService, UserFavoritesIndexService).
# Nothing is saved; a restart starts empty.
#
# What it does for real:
#   - GET / root info, and the `X-elastic-product: Elasticsearch` header on every response (the
#     client's product check); GET /_cluster/health computed from the indices (0 replicas, as the
#     callers create them).
#   - Indices: PUT /{index} (flat index.* settings and explicit mappings stored as given; only the standard
#     analyzer is implemented, so any other, e.g. the IK plug-in's ik_max_word / ik_smart, is refused
#     with 400 like a node without that plug-in), HEAD, GET, DELETE, POST _refresh.
#   - Documents: PUT _doc/{id}, POST _update/{id} (partial `doc` merged into the stored one),
#     _bulk (index and delete), _count (of all documents), _search. Fields are top-level (the
#     callers' documents are flat). There is no automatic index creation or dynamic mapping: a write
#     to a missing index gets index_not_found_exception (the callers create the index first).
#   - Every write is searchable at once, so ?refresh and _refresh have nothing left to do.
#   - Queries: bool (must, filter, must_not), term, range (gte/lte), match (operator or/and),
#     exists; values compared as the documents hold them, dates as instants.
#     Text is analysed like the standard analyzer (lowercase, split on non-word characters, every CJK
#     ideograph a token of its own) and scored with BM25. Sort on fields and _score by order (a
#     missing value last); from/size within the 10000 result window; the exact total.
#   Other requests are not implemented: the client never sends them.
#
# Usage: python3 server.py [--host 127.0.0.1] [--port 9200]
import argparse
import datetime
import json
import math
import os
import re
import sys
import threading
from urllib.parse import unquote, urlsplit

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from standin import StandinHandler, serve  # noqa: E402

CLUSTER_NAME = "store-search-standin"


class EsError(Exception):
    """An error answered in the node's error shape."""

    def __init__(self, status, type_, reason, root_cause=None, **extra):
        super().__init__(reason)
        self.status, self.error = status, {"type": type_, "reason": reason, **extra}
        self.root_cause = root_cause or [self.error]

    def body(self):
        return {"error": {"root_cause": self.root_cause, **self.error}, "status": self.status}


def index_not_found(name):
    return EsError(404, "index_not_found_exception", f"no such index [{name}]", **{
        "resource.type": "index_or_alias", "resource.id": name, "index_uuid": "_na_", "index": name})


# --- Analysis and field values ---------------------------------------------------------------
CJK = "\u3040-\u309f\u3400-\u4dbf\u4e00-\u9fff\uf900-\ufaff\U00020000-\U0002fa1f"  # Han + Hiragana
STANDARD_TOKEN = re.compile(rf"[{CJK}]|(?:(?![{CJK}])\w)+")


def analyze(text):
    return [t.lower() for t in STANDARD_TOKEN.findall(text)]


def parse_date(value):
    """Epoch milliseconds of ISO 8601 text (no offset means UTC)."""
    text = re.sub(r"(\.\d{6})\d+", r"\1", str(value).strip().replace("Z", "+00:00"))
    moment = datetime.datetime.fromisoformat(text)
    if moment.tzinfo is None:
        moment = moment.replace(tzinfo=datetime.timezone.utc)
    return int(moment.timestamp() * 1000)


def coerce(ftype, value):
    """The comparable form of a value of a field of type `ftype` (dates as epoch milliseconds)."""
    return parse_date(value) if ftype == "date" else value


class Index:
    def __init__(self, name, settings, mappings):
        self.name, self.settings, self.mappings = name, settings, mappings
        self.docs = {}  # id -> source, in write order (a rewritten document moves to the end)

    def field_type(self, field):
        return self.mappings.get("properties", {}).get(field, {}).get("type")

    def values(self, source, field):
        """The comparable value of a mapped field in a document, as a list of one, or empty when absent."""
        value = source.get(field)
        return [] if value is None else [coerce(self.field_type(field), value)]

    def tokens(self, source, field):
        return [t for v in self.values(source, field) for t in analyze(v)]

    def bm25(self, field, k1=1.2, b=0.75):
        """A scorer (source, term) -> BM25 score, with the field's statistics over the whole index."""
        lengths, df = [], {}
        for source in self.docs.values():
            tokens = self.tokens(source, field)
            if tokens:
                lengths.append(len(tokens))
                for t in set(tokens):
                    df[t] = df.get(t, 0) + 1
        count, avg = len(lengths), sum(lengths) / max(len(lengths), 1)

        def score(source, term):
            tokens = self.tokens(source, field)
            tf = tokens.count(term)
            idf = math.log(1 + (count - df.get(term, 0) + 0.5) / (df.get(term, 0) + 0.5))
            return idf * tf * (k1 + 1) / (tf + k1 * (1 - b + b * len(tokens) / avg)) if tf else 0.0
        return score


# --- Queries: each compiles to a function source -> score, or None when it does not match -------
def q_bool(body, ix):
    clauses = {k: v if isinstance(v, list) else [v] for k, v in body.items()}
    must, filters, must_not = ([compile_query(c, ix) for c in clauses.get(k, [])]
                               for k in ("must", "filter", "must_not"))

    def run(source):
        if any(c(source) is None for c in filters) or any(c(source) is not None for c in must_not):
            return None
        scores = [c(source) for c in must]
        return None if None in scores else sum(scores)
    return run


def q_term(body, ix):
    field, params = next(iter(body.items()))
    wanted = coerce(ix.field_type(field), params.get("value"))
    return lambda source: 1.0 if wanted in ix.values(source, field) else None


def q_range(body, ix):
    field, params = next(iter(body.items()))
    ops = {"gte": float.__ge__, "lte": float.__le__}
    bounds = [(ops[k], float(v)) for k, v in params.items()]
    return lambda source: 1.0 if any(all(op(float(v), bound) for op, bound in bounds)
                                     for v in ix.values(source, field)) else None


def q_match(body, ix):
    field, params = next(iter(body.items()))
    terms = list(dict.fromkeys(analyze(str(params.get("query", "")))))
    need = len(terms) if str(params.get("operator", "or")).lower() == "and" else 1
    score = ix.bm25(field)

    def run(source):
        present = set(ix.tokens(source, field))
        found = [t for t in terms if t in present]
        return sum(score(source, t) for t in found) if terms and len(found) >= need else None
    return run


def q_exists(body, ix):
    field = body.get("field")
    return lambda source: 1.0 if ix.values(source, field) else None


QUERIES = {"bool": q_bool, "term": q_term, "range": q_range, "match": q_match, "exists": q_exists}


def compile_query(query, ix):
    if query is None:
        return lambda source: 1.0  # no query: match_all
    kind, body = next(iter(query.items()))
    return QUERIES[kind](body, ix)


# --- Search ----------------------------------------------------------------------------------
def parse_sort(spec):
    """[(field, order)] from [{"field": {"order": ...}}]."""
    return [(field, opts["order"]) for item in spec for field, opts in item.items()]


def sort_values(ix, source, score, sorts):
    """The sort key of a hit: per sort its score or the field's value, or None."""
    return [score if field == "_score" else next(iter(ix.values(source, field)), None) for field, _ in sorts]


def sort_hits(hits, sorts):
    """hits: [(keys, id, source, score)] in write order; each stable pass keeps that order for ties."""
    for n, (field, order) in reversed(list(enumerate(sorts))):
        present = sorted((h for h in hits if h[0][n] is not None), key=lambda h: h[0][n], reverse=order == "desc")
        hits[:] = present + [h for h in hits if h[0][n] is None]  # a missing value sorts last in both orders


def search(ix, body):
    from_, size = int(body.get("from", 0)), int(body.get("size", 10))
    if from_ + size > 10000:
        raise EsError(400, "search_phase_execution_exception", "all shards failed", root_cause=[{
            "type": "illegal_argument_exception", "reason": f"Result window is too large, from + size must be less "
            f"than or equal to: [10000] but was [{from_ + size}]."}])
    sorts = parse_sort(body["sort"]) if body.get("sort") else [("_score", "desc")]
    match = compile_query(body.get("query"), ix)
    hits = [(sort_values(ix, s, score, sorts), i, s, score) for i, s in ix.docs.items()
            if (score := match(s)) is not None]
    sort_hits(hits, sorts)
    scored = any(f == "_score" for f, _ in sorts)
    page = [{"_index": ix.name, "_type": "_doc", "_id": i, "_score": score if scored else None, "_source": s,
             **({"sort": keys} if body.get("sort") else {})}
            for keys, i, s, score in hits[from_:from_ + size]]
    return {"took": 0, "timed_out": False, "_shards": {"total": 1, "successful": 1, "skipped": 0, "failed": 0},
            "hits": {"total": {"value": len(hits), "relation": "eq"}, "max_score": max((h[3] for h in hits), default=None) if scored else None,
                     "hits": page}}


# --- The node ---------------------------------------------------------------------------------
def doc_result(index, doc_id, result):
    return {"_index": index, "_type": "_doc", "_id": doc_id, "result": result,
            "_shards": {"total": 1, "successful": 1, "failed": 0}}


class Node:
    def __init__(self):
        self.lock = threading.Lock()
        self.indices = {}

    def get(self, name):
        if name not in self.indices:
            raise index_not_found(name)
        return self.indices[name]

    def create_index(self, name, body):
        if name in self.indices:
            raise EsError(400, "resource_already_exists_exception", f"index [{name}] already exists", index=name)
        settings = {key.removeprefix("index."): str(v) for key, v in body["settings"].items()}
        mappings = body.get("mappings") or {}
        for field, entry in mappings.get("properties", {}).items():
            for key in ("analyzer", "search_analyzer"):
                if entry.get(key, "standard") != "standard":
                    reason = f"analyzer [{entry[key]}] has not been configured in mappings"
                    cause = {"type": "mapper_parsing_exception", "reason": reason}
                    raise EsError(400, "mapper_parsing_exception", "Failed to parse mapping [_doc]: " + reason,
                                  root_cause=[cause], caused_by=cause)
        self.indices[name] = Index(name, {"index": settings}, mappings)
        return {"acknowledged": True, "shards_acknowledged": True, "index": name}

    def health(self):
        shards = sum(int(i.settings["index"]["number_of_shards"]) for i in self.indices.values())
        return {"cluster_name": CLUSTER_NAME, "status": "green", "timed_out": False,
                "number_of_nodes": 1, "number_of_data_nodes": 1, "active_primary_shards": shards,
                "active_shards": shards, "relocating_shards": 0, "initializing_shards": 0,
                "unassigned_shards": 0, "delayed_unassigned_shards": 0, "number_of_pending_tasks": 0,
                "number_of_in_flight_fetch": 0, "task_max_waiting_in_queue_millis": 0,
                "active_shards_percent_as_number": 100.0}

    def index_doc(self, ix, doc_id, source):
        existed = ix.docs.pop(doc_id, None) is not None
        ix.docs[doc_id] = source
        return (200, "updated") if existed else (201, "created")

    def bulk(self, default_index, raw):
        lines = [line for line in raw.decode("utf-8-sig").split("\n") if line.strip()]
        items, errors, i = [], False, 0
        while i < len(lines):
            action, opts = next(iter(json.loads(lines[i]).items()))  # index or delete
            name, doc_id = opts.get("_index") or default_index, str(opts["_id"])
            source = json.loads(lines[i + 1]) if action == "index" else None
            i += 2 if action == "index" else 1
            try:
                ix = self.get(name)
                if action == "index":
                    status, result = self.index_doc(ix, doc_id, source)
                else:
                    status, result = (200, "deleted") if ix.docs.pop(doc_id, None) is not None else (404, "not_found")
                items.append({action: {**doc_result(name, doc_id, result), "status": status}})
            except EsError as e:
                errors = True
                items.append({action: {"_index": name, "_type": "_doc", "_id": doc_id, "status": e.status,
                                       "error": e.error}})
        return {"took": 0, "errors": errors, "items": items}

    def handle(self, method, path, raw):
        parts = [unquote(p) for p in path.strip("/").split("/") if p]
        body = lambda: json.loads(raw.decode("utf-8-sig")) if raw.strip() else {}
        named = bool(parts) and not parts[0].startswith("_")  # /{index}/... rather than /_api
        route = (method, *("{}" if (i == 0 and named) or i == 2 else p for i, p in enumerate(parts)))
        with self.lock:
            if route == ("GET",):
                return 200, {"name": "standin-node-1", "cluster_name": CLUSTER_NAME, "cluster_uuid": "_na_",
                             "version": {"number": "7.17.5", "build_flavor": "default", "build_type": "tar",
                                         "lucene_version": "8.11.1", "minimum_wire_compatibility_version": "6.8.0",
                                         "minimum_index_compatibility_version": "6.0.0-beta1"},
                             "tagline": "You Know, for Search"}
            if route == ("GET", "_cluster", "health"):
                return 200, self.health()
            if route == ("POST", "_bulk"):
                return 200, self.bulk(None, raw)
            if route == ("PUT", "{}"):
                return 200, self.create_index(parts[0], body())
            ix = self.get(parts[0]) if named else None
            if route == ("HEAD", "{}"):
                return 200, None
            if route == ("GET", "{}"):
                return 200, {ix.name: {"aliases": {}, "mappings": ix.mappings, "settings": ix.settings}}
            if route == ("DELETE", "{}"):
                del self.indices[ix.name]
                return 200, {"acknowledged": True}
            if route == ("POST", "{}", "_refresh"):
                return 200, {"_shards": {"total": 1, "successful": 1, "failed": 0}}
            if route == ("POST", "{}", "_bulk"):
                return 200, self.bulk(ix.name, raw)
            if route == ("GET", "{}", "_count"):
                return 200, {"count": len(ix.docs), "_shards": {"total": 1, "successful": 1, "skipped": 0, "failed": 0}}
            if route == ("POST", "{}", "_search"):
                return 200, search(ix, body())
            if route == ("PUT", "{}", "_doc", "{}"):
                status, result = self.index_doc(ix, parts[2], body())
                return status, doc_result(ix.name, parts[2], result)
            if route == ("POST", "{}", "_update", "{}"):
                update = body()
                if parts[2] not in ix.docs:
                    raise EsError(404, "document_missing_exception", f"[_doc][{parts[2]}]: document missing",
                                  index=ix.name)
                self.index_doc(ix, parts[2], {**ix.docs[parts[2]], **update["doc"]})
                return 200, doc_result(ix.name, parts[2], "updated")
            raise EsError(400, "illegal_argument_exception", f"no handler found for uri [{path}] and method [{method}]")


# --- HTTP ---------------------------------------------------------------------------------------
NODE = Node()


class Handler(StandinHandler):
    server_version = "search-node-standin"
    log_name = "search-node"

    def handle_any(self):
        url = urlsplit(self.path)
        raw = self.read_body()
        try:
            status, payload = NODE.handle(self.command, url.path, raw)
        except EsError as e:
            status, payload = e.status, e.body()
        except Exception as e:  # a bug in the stand-in: answer it like a node would answer a failure
            status, payload = 500, EsError(500, "exception", f"{type(e).__name__}: {e}").body()
        self.reply(status, payload, [("X-elastic-product", "Elasticsearch")])

    do_GET = do_HEAD = do_PUT = do_POST = do_DELETE = handle_any


def main():
    parser = argparse.ArgumentParser(description="search node stand-in (a local stand-in, not the real product)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=9200)
    args = parser.parse_args()
    serve(Handler, args.host, args.port, "search node stand-in")


if __name__ == "__main__":
    main()
