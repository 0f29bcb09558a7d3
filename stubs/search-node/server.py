#!/usr/bin/env python3
# Stand-in for an OpenSearch / Elasticsearch 7.x search node, which is not available here.
# It is NOT the real product: one in-memory node that speaks enough of the 7.x REST API for the
# NEST 7.17.5 client (Elasticsearch.Net) used by 005_StoreModulesCloudProduct. Nothing is saved;
# a restart starts empty.
#
# What it does for real:
#   - GET / root info and the `X-elastic-product: Elasticsearch` header on every response (the
#     7.14+ client's product check), HEAD / ping, GET /_cluster/health[/{index}].
#   - Indices: PUT (settings + mappings stored; unknown field types and analyzers that are not
#     built in, e.g. the IK plug-in's ik_max_word / ik_smart, are refused with 400 like a node
#     without that plug-in), HEAD, GET, DELETE, GET/PUT _mapping, POST/GET _refresh.
#   - Documents: PUT/POST _doc[/{id}], _create/{id}, GET/HEAD/DELETE _doc/{id}, POST _update/{id}
#     (partial doc merge, doc_as_upsert, upsert, noop detection), _bulk (index, create, update,
#     delete), _delete_by_query, _count, _search, _analyze. Dynamic mapping and index auto-creation
#     on first write, type checks of field values, versions and seq_no.
#   - Near-real-time search: searches, counts and delete_by_query see the last refresh; a refresh
#     happens on _refresh, on ?refresh=true|wait_for, and at most every index.refresh_interval
#     (default 1s) when a search arrives. GET _doc is real-time.
#   - Queries: bool (must, filter, must_not, should, minimum_should_match), term, terms, range,
#     match (or/and, minimum_should_match), match_phrase, multi_match, match_all, match_none,
#     exists, ids, constant_score. Text is analysed like the standard analyzer (lowercase, split on
#     non-word characters, every CJK ideograph a token of its own) and scored with BM25.
#     Sort on fields / _score / _doc with order, missing, mode; from/size with
#     index.max_result_window; track_total_hits; _source filtering.
#   Anything else (aggregations, scripts, scroll, ...) is answered with a 400 error, not ignored.
#
# Usage: python3 server.py [--host 127.0.0.1] [--port 9200]
import argparse
import base64
import calendar
import copy
import datetime
import fnmatch
import functools
import gzip
import json
import math
import re
import signal
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

VERSION = "7.17.5"
CLUSTER_NAME = "store-search-standin"
NODE_NAME = "standin-node-1"
CLUSTER_UUID = base64.urlsafe_b64encode(uuid.uuid4().bytes).decode().rstrip("=")


class EsError(Exception):
    """An error answered in the node's error shape; `cause` is the root cause when it differs."""

    def __init__(self, status, type_, reason, cause=None, **extra):
        super().__init__(reason)
        self.status, self.type, self.reason, self.cause, self.extra = status, type_, reason, cause, extra

    def error(self):
        root = self.cause or {"type": self.type, "reason": self.reason, **self.extra}
        err = {"root_cause": [root], "type": self.type, "reason": self.reason, **self.extra}
        if self.cause:
            err["caused_by"] = self.cause
        return err

    def body(self):
        return {"error": self.error(), "status": self.status}


def index_not_found(name):
    return EsError(404, "index_not_found_exception", f"no such index [{name}]",
                   **{"resource.type": "index_or_alias", "resource.id": name, "index_uuid": "_na_", "index": name})


def bad_request(reason, type_="illegal_argument_exception"):
    return EsError(400, type_, reason)


# ---------------------------------------------------------------------------------------------
# Analysis
CJK = "\u3040-\u309f\u3400-\u4dbf\u4e00-\u9fff\uf900-\ufaff\U00020000-\U0002fa1f"  # Han + Hiragana
STANDARD_TOKEN = re.compile(rf"[{CJK}]|(?:(?![{CJK}])\w)+")
STOP_WORDS = set("a an and are as at be but by for if in into is it no not of on or such that the their "
                 "then there these they this to was will with".split())
BUILTIN_ANALYZERS = set(
    "standard simple whitespace stop keyword pattern fingerprint arabic armenian basque bengali brazilian "
    "bulgarian catalan cjk czech danish dutch english estonian finnish french galician german greek hindi "
    "hungarian indonesian irish italian latvian lithuanian norwegian persian portuguese romanian russian "
    "sorani spanish swedish turkish thai".split())
BUILTIN_TOKENIZERS = set(
    "standard letter lowercase whitespace uax_url_email classic thai ngram edge_ngram keyword pattern "
    "simple_pattern simple_pattern_split char_group path_hierarchy".split())


def tokenize(tokenizer, text):
    if tokenizer == "keyword":
        return [text]
    if tokenizer == "whitespace":
        return text.split()
    if tokenizer in ("simple", "letter", "lowercase"):
        return re.findall(r"[^\W\d_]+", text)
    return STANDARD_TOKEN.findall(text)


def analyze(analyzer, text, custom):
    """Tokens of `text` by a built-in analyzer or a custom one (approximated by its tokenizer)."""
    if analyzer in custom:
        spec = custom[analyzer]
        tokens = tokenize(spec.get("tokenizer", "standard"), text)
        filters = spec.get("filter", [])
        return [t.lower() for t in tokens] if "lowercase" in filters else tokens
    if analyzer in ("keyword", "whitespace"):
        return tokenize(analyzer, text)
    tokens = [t.lower() for t in tokenize("simple" if analyzer == "simple" else "standard", text)]
    if analyzer in ("stop", "english"):
        tokens = [t for t in tokens if t not in STOP_WORDS]
    return tokens


# ---------------------------------------------------------------------------------------------
# Field types and values
INT_RANGES = {"long": 63, "integer": 31, "short": 15, "byte": 7}
FLOAT_TYPES = {"double", "float", "half_float", "scaled_float"}
STRING_TYPES = {"keyword", "constant_keyword", "wildcard", "ip", "version"}
FIELD_TYPES = set(INT_RANGES) | FLOAT_TYPES | STRING_TYPES | set(
    "text match_only_text search_as_you_type boolean date date_nanos object nested binary flattened "
    "geo_point geo_shape unsigned_long completion token_count alias integer_range long_range float_range "
    "double_range date_range ip_range dense_vector rank_feature rank_features histogram".split())

ISO_DATE = re.compile(r"(\d{4})-(\d{2})-(\d{2})(?:[T ](\d{2}):(\d{2})(?::(\d{2})(?:[.,](\d{1,9}))?)?)?"
                      r"(Z|[+-]\d{2}(?::?\d{2})?)?")
DATE_MATH = re.compile(r"now((?:[+-]\d+[yMwdhHms])*)(?:/[yMwdhHms])?")
UNIT_MS = {"s": 1000, "m": 60000, "h": 3600000, "H": 3600000, "d": 86400000, "w": 604800000,
           "M": 30 * 86400000, "y": 365 * 86400000}  # months and years approximated


def parse_iso_date(text):
    m = ISO_DATE.fullmatch(text)
    if not m:
        raise ValueError(text)
    y, mo, d, h, mi, s, frac, tz = m.groups()
    dt = datetime.datetime(int(y), int(mo), int(d), int(h or 0), int(mi or 0), int(s or 0))  # validates
    ms = calendar.timegm(dt.timetuple()) * 1000 + int((frac or "0")[:3].ljust(3, "0"))
    if tz and tz != "Z":
        sign = -1 if tz[0] == "-" else 1
        digits = tz[1:].replace(":", "")
        ms -= sign * (int(digits[:2]) * 60 + int(digits[2:4] or 0)) * 60000
    return ms


def parse_date(value):
    """Epoch milliseconds of a date value: ISO 8601 text, epoch millis, or now[+-N unit]."""
    if isinstance(value, bool):
        raise ValueError(value)
    if isinstance(value, (int, float)):
        return int(value)
    text = str(value).strip()
    if re.fullmatch(r"-?\d+", text):
        return int(text)
    m = DATE_MATH.fullmatch(text)
    if m:
        ms = int(time.time() * 1000)
        for sign, n, unit in re.findall(r"([+-])(\d+)([yMwdhHms])", m.group(1)):
            ms += (1 if sign == "+" else -1) * int(n) * UNIT_MS[unit]
        return ms
    return parse_iso_date(text)


def coerce(ftype, value):
    """The comparable form of one value of a field of type `ftype`; ValueError when it does not fit."""
    if isinstance(value, (dict, list)) and ftype not in ("object", "nested", "flattened", "geo_point"):
        raise ValueError(value)
    if ftype in INT_RANGES or ftype == "unsigned_long":
        if isinstance(value, bool):
            raise ValueError(value)
        number = float(value) if isinstance(value, str) else value
        if isinstance(number, float):
            if math.isnan(number) or math.isinf(number):
                raise ValueError(value)
            number = int(number)
        bits = INT_RANGES.get(ftype)
        low, high = (-(1 << bits), (1 << bits) - 1) if bits else (0, (1 << 64) - 1)
        if not low <= number <= high:
            raise ValueError(value)
        return number
    if ftype in FLOAT_TYPES:
        if isinstance(value, bool):
            raise ValueError(value)
        return float(value)
    if ftype == "boolean":
        if isinstance(value, bool):
            return value
        if value in ("true", "false", ""):
            return value == "true"
        raise ValueError(value)
    if ftype in ("date", "date_nanos"):
        return parse_date(value)
    if ftype in STRING_TYPES or ftype in ("text", "match_only_text", "search_as_you_type"):
        return value if isinstance(value, str) else json.dumps(value)
    return value


def source_values(source, path):
    """Every non-null value at a dotted path of a document, arrays flattened."""
    if path in source:
        found = source[path]
        found = found if isinstance(found, list) else [found]
    else:
        found = [source]
        for part in path.split("."):
            step = []
            for item in found:
                if isinstance(item, dict) and part in item:
                    value = item[part]
                    step.extend(value if isinstance(value, list) else [value])
            found = step
    return [v for v in found if v is not None]


def resolve_field(mapping, path):
    """(mapping entry, source path) of a dotted field path, following objects and multi-fields."""
    props, entry, parts = mapping.get("properties", {}), None, path.split(".")
    for i, part in enumerate(parts):
        if entry is not None and part in entry.get("fields", {}) and i == len(parts) - 1:
            return entry["fields"][part], ".".join(parts[:i])
        if part not in props:
            return None, path
        entry = props[part]
        props = entry.get("properties", {})
    return entry, path


def field_type(entry):
    return entry.get("type", "object" if "properties" in entry or not entry else None)


def leaf_fields(props, prefix=""):
    for name, entry in props.items():
        if "properties" in entry:
            yield from leaf_fields(entry["properties"], prefix + name + ".")
        else:
            yield prefix + name


# ---------------------------------------------------------------------------------------------
# Settings and mappings
def nest_keys(flat):
    """{"index.number_of_shards": 1} -> {"index": {"number_of_shards": 1}}, recursively."""
    out = {}
    for key, value in flat.items():
        if isinstance(value, dict):
            value = nest_keys(value)
        *parents, last = key.split(".")
        node = out
        for p in parents:
            node = node.setdefault(p, {})
        if isinstance(value, dict) and isinstance(node.get(last), dict):
            node[last].update(value)
        else:
            node[last] = value
    return out


def stringify(value):
    if isinstance(value, dict):
        return {k: stringify(v) for k, v in value.items()}
    if isinstance(value, list):
        return [stringify(v) for v in value]
    return json.dumps(value) if isinstance(value, bool) else str(value)


def normalize_settings(raw, name):
    nested = nest_keys(raw or {})
    index = nested.pop("index", {})
    index.update(nested)  # settings given without the "index." prefix belong to the index
    index = stringify(index)
    for key in ("number_of_shards", "number_of_replicas"):
        value = index.setdefault(key, "1")
        if not value.isdigit() or (key == "number_of_shards" and int(value) < 1):
            raise bad_request(f"Failed to parse value [{value}] for setting [index.{key}]")
    index.update(provided_name=name, creation_date=str(int(time.time() * 1000)),
                 uuid=base64.urlsafe_b64encode(uuid.uuid4().bytes).decode().rstrip("="),
                 version={"created": "7170599"})
    return {"index": index}


def custom_analyzers(settings):
    return settings["index"].get("analysis", {}).get("analyzer", {})


def check_analysis(settings):
    for name, spec in custom_analyzers(settings).items():
        kind = spec.get("type", "custom")
        if kind == "custom":
            tokenizer = spec.get("tokenizer")
            if tokenizer not in BUILTIN_TOKENIZERS and tokenizer not in settings["index"]["analysis"].get("tokenizer", {}):
                raise bad_request(f"Custom Analyzer [{name}] failed to find tokenizer under name [{tokenizer}]")
        elif kind not in BUILTIN_ANALYZERS:
            raise bad_request(f"Unknown analyzer type [{kind}] for [{name}]")


def check_mappings(mappings, settings):
    """Refuses unknown field types and analyzers the node does not have, as a node would."""
    known = BUILTIN_ANALYZERS | set(custom_analyzers(settings)) | {"default"}

    def fail(reason):
        raise EsError(400, "mapper_parsing_exception", "Failed to parse mapping [_doc]: " + reason,
                      cause={"type": "mapper_parsing_exception", "reason": reason})

    def walk(props):
        if not isinstance(props, dict):
            fail("Expected map for property [properties]")
        for name, entry in props.items():
            ftype = field_type(entry) if isinstance(entry, dict) else None
            if ftype is None:
                fail(f"No type specified for field [{name}]")
            if ftype not in FIELD_TYPES:
                fail(f"No handler for type [{ftype}] declared on field [{name}]")
            for key in ("analyzer", "search_analyzer", "search_quote_analyzer"):
                if key in entry and entry[key] not in known:
                    fail(f"analyzer [{entry[key]}] has not been configured in mappings")
            walk(entry.get("properties", {}))
            walk(entry.get("fields", {}))

    if "_doc" in mappings and len(mappings) == 1:
        fail("The mapping definition cannot be nested under a type [_doc] unless include_type_name is set to true.")
    walk(mappings.get("properties", {}))


def dynamic_entry(value):
    """The mapping a new field gets from its first value (dynamic mapping)."""
    if isinstance(value, list):
        value = next((v for v in value if v is not None), None)
    if value is None:
        return None
    if isinstance(value, bool):
        return {"type": "boolean"}
    if isinstance(value, int):
        return {"type": "long"}
    if isinstance(value, float):
        return {"type": "float"}
    if isinstance(value, dict):
        return {"properties": {}}
    try:
        if ISO_DATE.fullmatch(value):
            parse_iso_date(value)
            return {"type": "date"}
    except ValueError:
        pass
    return {"type": "text", "fields": {"keyword": {"type": "keyword", "ignore_above": 256}}}


def map_document(mapping, source, doc_id):
    """Checks every value of a document against the mapping and adds dynamic fields to `mapping`."""
    def walk(obj, props, dynamic, prefix):
        for key, value in obj.items():
            path = prefix + key
            entry = props.get(key)
            if entry is None:
                if dynamic == "strict":
                    raise EsError(400, "strict_dynamic_mapping_exception",
                                  f"mapping set to strict, dynamic introduction of [{key}] within [_doc] is not allowed")
                if dynamic == "false" or (entry := dynamic_entry(value)) is None:
                    continue
                props[key] = entry
            ftype = field_type(entry)
            for item in value if isinstance(value, list) else [value]:
                if item is None:
                    continue
                if ftype in ("object", "nested"):
                    if not isinstance(item, dict):
                        raise EsError(400, "mapper_parsing_exception",
                                      f"object mapping for [{path}] tried to parse field [{key}] as object, but found a concrete value")
                    walk(item, entry.setdefault("properties", {}), str(entry.get("dynamic", dynamic)).lower(), path + ".")
                    continue
                try:
                    coerce(ftype, item)
                except (ValueError, TypeError, OverflowError):
                    preview = json.dumps(item, ensure_ascii=False)[:30]
                    raise EsError(400, "mapper_parsing_exception",
                                  f"failed to parse field [{path}] of type [{ftype}] in document with id '{doc_id}'. "
                                  f"Preview of field's value: '{preview}'")

    if not isinstance(source, dict):
        raise EsError(400, "mapper_parsing_exception", "failed to parse, document is empty or not an object")
    walk(source, mapping.setdefault("properties", {}), str(mapping.get("dynamic", "true")).lower(), "")


def deep_merge(base, patch):
    out = dict(base)
    for key, value in patch.items():
        out[key] = deep_merge(out[key], value) if isinstance(value, dict) and isinstance(out.get(key), dict) else value
    return out


def parse_interval(text):
    m = re.fullmatch(r"(-?\d+)(ms|s|m|h|d)?", str(text))
    if not m or int(m.group(1)) < 0:
        return None  # "-1": never refreshed automatically
    return int(m.group(1)) * {"ms": 0.001, "s": 1, "m": 60, "h": 3600, "d": 86400}[m.group(2) or "ms"]


# ---------------------------------------------------------------------------------------------
# Indices and documents
class Doc:
    __slots__ = ("id", "source", "version", "seq_no")

    def __init__(self, id_, source, version, seq_no):
        self.id, self.source, self.version, self.seq_no = id_, source, version, seq_no


class Index:
    def __init__(self, name, settings, mappings, aliases):
        self.name, self.settings, self.mappings, self.aliases = name, settings, mappings, aliases
        self.docs = {}        # live documents (what GET _doc sees)
        self.visible = {}     # the documents as of the last refresh (what search sees)
        self.versions = {}    # last version of every id, deleted ones included
        self.seq_no = -1
        self.dirty = False
        self.last_refresh = time.monotonic()

    def refresh(self):
        self.visible, self.dirty, self.last_refresh = dict(self.docs), False, time.monotonic()

    def maybe_refresh(self):
        interval = parse_interval(self.settings["index"].get("refresh_interval", "1s"))
        if self.dirty and interval is not None and time.monotonic() - self.last_refresh >= interval:
            self.refresh()

    def meta(self, doc_id, version, result, seq_no):
        return {"_index": self.name, "_type": "_doc", "_id": doc_id, "_version": version, "result": result,
                "_shards": {"total": 1, "successful": 1, "failed": 0}, "_seq_no": seq_no, "_primary_term": 1}

    def write(self, doc_id, source, result):
        self.seq_no += 1
        version = self.versions.get(doc_id, 0) + 1
        self.versions[doc_id] = version
        self.docs[doc_id] = Doc(doc_id, source, version, self.seq_no)
        self.dirty = True
        return self.meta(doc_id, version, result, self.seq_no)

    def check_seq(self, doc_id, params):
        if "if_seq_no" in params:
            current = self.docs.get(doc_id)
            if current is None or str(current.seq_no) != params["if_seq_no"]:
                have = f"seqNo [{current.seq_no}] and primary term [1]" if current else "no document"
                raise EsError(409, "version_conflict_engine_exception",
                              f"[{doc_id}]: version conflict, required seqNo [{params['if_seq_no']}], "
                              f"primary term [{params.get('if_primary_term', 1)}]. current document has {have}",
                              index=self.name, shard="0", index_uuid=self.settings["index"]["uuid"])

    def index_doc(self, doc_id, source, params, op_type="index"):
        doc_id = doc_id or base64.urlsafe_b64encode(uuid.uuid4().bytes[:15]).decode()
        if op_type == "create" and doc_id in self.docs:
            raise EsError(409, "version_conflict_engine_exception",
                          f"[{doc_id}]: version conflict, document already exists (current version [{self.docs[doc_id].version}])",
                          index=self.name, shard="0", index_uuid=self.settings["index"]["uuid"])
        self.check_seq(doc_id, params)
        mapping = copy.deepcopy(self.mappings)
        map_document(mapping, source, doc_id)
        self.mappings = mapping
        existed = doc_id in self.docs
        return (200 if existed else 201), self.write(doc_id, source, "updated" if existed else "created")

    def update_doc(self, doc_id, body, params):
        if isinstance(body, dict) and "script" in body:
            raise bad_request("scripted updates are not supported by this stand-in")
        if not isinstance(body, dict) or "doc" not in body:
            raise EsError(400, "action_request_validation_exception", "Validation Failed: 1: script or doc is missing;")
        current = self.docs.get(doc_id)
        self.check_seq(doc_id, params)
        if current is None:
            if body.get("doc_as_upsert") and "doc" in body:
                return self.index_doc(doc_id, body["doc"], {})
            if "upsert" in body:
                return self.index_doc(doc_id, body["upsert"], {})
            raise EsError(404, "document_missing_exception", f"[_doc][{doc_id}]: document missing",
                          index=self.name, shard="0", index_uuid=self.settings["index"]["uuid"])
        merged = deep_merge(current.source, body.get("doc") or {})
        if merged == current.source and body.get("detect_noop", True):
            return 200, self.meta(doc_id, current.version, "noop", current.seq_no)
        status, result = self.index_doc(doc_id, merged, {})
        result["result"] = "updated"
        return 200, result

    def delete_doc(self, doc_id, params):
        self.check_seq(doc_id, params)
        if doc_id not in self.docs:
            return 404, self.meta(doc_id, self.versions.get(doc_id, 0) + 1, "not_found", self.seq_no + 1)
        del self.docs[doc_id]
        self.seq_no += 1
        self.versions[doc_id] += 1
        self.dirty = True
        return 200, self.meta(doc_id, self.versions[doc_id], "deleted", self.seq_no)

    def state(self):
        return {"aliases": self.aliases, "mappings": self.mappings, "settings": self.settings}


# ---------------------------------------------------------------------------------------------
# Queries: each query compiles to a function doc -> score (None when the doc does not match)
class Searcher:
    """The searched view of one index, with BM25 statistics gathered on first use."""

    def __init__(self, index):
        self.index, self.docs, self.custom = index, index.visible, custom_analyzers(index.settings)
        self.token_cache, self.stats = {}, {}

    def entry(self, field):
        if field in ("_id", "_index"):
            return {"type": "keyword"}, field
        return resolve_field(self.index.mappings, field)

    def values(self, doc, field):
        """(type, comparable values) of a field in a document; values that do not fit are skipped."""
        if field == "_id":
            return "keyword", [doc.id]
        if field == "_index":
            return "keyword", [self.index.name]
        entry, path = self.entry(field)
        if entry is None:
            return None, []
        ftype, out = field_type(entry), []
        for value in source_values(doc.source, path):
            try:
                value = coerce(ftype, value)
            except (ValueError, TypeError, OverflowError):
                continue
            if ftype == "keyword" and len(value) > int(entry.get("ignore_above", 1 << 31)):
                continue
            out.append(value)
        return ftype, out

    def tokens(self, doc, field):
        key = (field, doc.id)
        if key not in self.token_cache:
            entry, _ = self.entry(field)
            analyzer = entry.get("analyzer", "standard")
            self.token_cache[key] = [t for v in self.values(doc, field)[1] for t in analyze(analyzer, v, self.custom)]
        return self.token_cache[key]

    def search_tokens(self, field, text, analyzer=None):
        entry, _ = self.entry(field)
        analyzer = analyzer or entry.get("search_analyzer", entry.get("analyzer", "standard"))
        return analyze(analyzer, str(text), self.custom)

    def bm25(self, doc, field, term, k1=1.2, b=0.75):
        if field not in self.stats:
            lengths, df = [], {}
            for d in self.docs.values():
                tokens = self.tokens(d, field)
                if tokens:
                    lengths.append(len(tokens))
                    for t in set(tokens):
                        df[t] = df.get(t, 0) + 1
            self.stats[field] = (len(lengths), sum(lengths) / max(len(lengths), 1), df)
        count, avg_len, df = self.stats[field]
        tokens = self.tokens(doc, field)
        tf = tokens.count(term)
        if not tf:
            return 0.0
        idf = math.log(1 + (count - df.get(term, 0) + 0.5) / (df.get(term, 0) + 0.5))
        return idf * tf * (k1 + 1) / (tf + k1 * (1 - b + b * len(tokens) / avg_len))


def single_field(body, kind, main_key):
    """The (field, parameters) of a one-field query such as {"title": {"query": ...}} or {"title": "x"}."""
    fields = [(k, v) for k, v in body.items() if k not in ("boost", "_name")] if isinstance(body, dict) else []
    if len(fields) != 1:
        raise bad_request(f"[{kind}] query doesn't support multiple fields, found [{len(fields)}]" if fields
                          else f"[{kind}] query malformed, no field specified", "parsing_exception")
    field, spec = fields[0]
    return field, spec if isinstance(spec, dict) else {main_key: spec}


def required_should(spec, count, default):
    if spec is None:
        return default
    text = str(spec).strip()
    m = re.fullmatch(r"(-?)(\d+)(%?)", text)
    if not m:
        raise bad_request(f"unsupported minimum_should_match [{spec}]", "parsing_exception")
    n = int(m.group(2)) * count // 100 if m.group(3) else int(m.group(2))
    n = count - n if m.group(1) else n
    return max(0, min(count, n))


def query_value(ftype, value, field, bound=False):
    try:
        if bound and (ftype in INT_RANGES or ftype in FLOAT_TYPES or ftype == "unsigned_long"):
            return float(value)
        return coerce(ftype, value)
    except (ValueError, TypeError, OverflowError):
        raise EsError(400, "query_shard_exception",
                      f"failed to create query: For input string: \"{value}\" on field [{field}] of type [{ftype}]")


def q_match_all(body, s):
    boost = float(body.get("boost", 1.0))
    return lambda doc: boost


def q_match_none(body, s):
    return lambda doc: None


def q_bool(body, s):
    def clauses(key):
        value = body.get(key, [])
        return [compile_query(c, s) for c in (value if isinstance(value, list) else [value])]

    unknown = set(body) - {"must", "filter", "must_not", "should", "minimum_should_match", "boost", "_name"}
    if unknown:
        raise bad_request(f"[bool] query does not support [{sorted(unknown)[0]}]", "parsing_exception")
    must, filters, must_not, should = clauses("must"), clauses("filter"), clauses("must_not"), clauses("should")
    need = required_should(body.get("minimum_should_match"), len(should), 0 if (must or filters) else min(1, len(should)))
    boost = float(body.get("boost", 1.0))
    empty = not (must or filters or must_not or should)

    def run(doc):
        score = 1.0 if empty else 0.0
        for clause in must:
            part = clause(doc)
            if part is None:
                return None
            score += part
        if any(clause(doc) is None for clause in filters) or any(clause(doc) is not None for clause in must_not):
            return None
        matched = 0
        for clause in should:
            part = clause(doc)
            if part is not None:
                matched, score = matched + 1, score + part
        return score * boost if matched >= need else None
    return run


def q_term(body, s, kind="term"):
    field, params = single_field(body, kind, "value")
    entry, _ = s.entry(field)
    boost = float(params.get("boost", 1.0))
    if entry is None:
        return lambda doc: None
    ftype = field_type(entry)
    wanted = query_value(ftype, params.get("value"), field)
    if ftype in ("text", "match_only_text"):
        return lambda doc: boost * s.bm25(doc, field, wanted) if wanted in s.tokens(doc, field) else None
    if params.get("case_insensitive") and isinstance(wanted, str):
        return lambda doc: boost if wanted.lower() in (v.lower() for v in s.values(doc, field)[1]) else None
    return lambda doc: boost if wanted in s.values(doc, field)[1] else None


def q_terms(body, s):
    field, params = single_field(body, "terms", "values")
    values = params.get("values")
    if not isinstance(values, list):
        raise bad_request("[terms] query does not support lookups in this stand-in; give a list of values",
                          "parsing_exception")
    entry, _ = s.entry(field)
    boost = float(body.get("boost", 1.0))
    if entry is None:
        return lambda doc: None
    ftype = field_type(entry)
    wanted = {query_value(ftype, v, field) for v in values}
    if ftype in ("text", "match_only_text"):
        return lambda doc: boost if wanted & set(s.tokens(doc, field)) else None
    return lambda doc: boost if wanted & set(s.values(doc, field)[1]) else None


def q_range(body, s):
    field, params = single_field(body, "range", "gte")
    entry, _ = s.entry(field)
    if entry is None:
        return lambda doc: None
    ftype = field_type(entry)
    bounds = []
    ops = {"gt": lambda a, b: a > b, "gte": lambda a, b: a >= b, "lt": lambda a, b: a < b, "lte": lambda a, b: a <= b}
    for key in ("gt", "gte", "lt", "lte"):
        if params.get(key) is not None:
            bounds.append((ops[key], query_value(ftype, params[key], field, bound=True)))
    if params.get("from") is not None:
        bounds.append((ops["gte" if params.get("include_lower", True) else "gt"], query_value(ftype, params["from"], field, True)))
    if params.get("to") is not None:
        bounds.append((ops["lte" if params.get("include_upper", True) else "lt"], query_value(ftype, params["to"], field, True)))
    boost = float(params.get("boost", 1.0))
    return lambda doc: boost if any(all(op(v, b) for op, b in bounds) for v in s.values(doc, field)[1]) else None


def q_exists(body, s):
    field = body.get("field")
    if not isinstance(field, str):
        raise bad_request("[exists] must be provided with a [field]", "parsing_exception")
    boost = float(body.get("boost", 1.0))
    return lambda doc: boost if s.values(doc, field)[1] else None


def q_ids(body, s):
    wanted = set(map(str, body.get("values", [])))
    boost = float(body.get("boost", 1.0))
    return lambda doc: boost if doc.id in wanted else None


def match_field(s, field, params, lenient=False, phrase=False):
    """A matcher for one field of a match / match_phrase / multi_match query."""
    entry, _ = s.entry(field)
    if entry is None:
        return lambda doc: None
    ftype, query, boost = field_type(entry), params.get("query"), float(params.get("boost", 1.0))
    if ftype not in ("text", "match_only_text", "search_as_you_type"):
        try:
            wanted = query_value(ftype, query, field)
        except EsError:
            if lenient or params.get("lenient"):
                return lambda doc: None
            raise
        return lambda doc: boost if wanted in s.values(doc, field)[1] else None
    terms = s.search_tokens(field, query, params.get("analyzer"))
    if not terms:
        return (lambda doc: 0.0) if params.get("zero_terms_query") == "all" else (lambda doc: None)
    if phrase:
        n = len(terms)
        return lambda doc: (boost * sum(s.bm25(doc, field, t) for t in terms)
                            if any(s.tokens(doc, field)[i:i + n] == terms for i in range(len(s.tokens(doc, field)))) else None)
    unique = list(dict.fromkeys(terms))
    operator = str(params.get("operator", "or")).lower()
    need = len(unique) if operator == "and" else required_should(params.get("minimum_should_match"), len(unique), 1)

    def run(doc):
        present = set(s.tokens(doc, field))
        hits = [t for t in unique if t in present]
        if len(hits) < max(need, 1):
            return None
        return boost * sum(s.bm25(doc, field, t) for t in hits)
    return run


def q_match(body, s, phrase=False):
    field, params = single_field(body, "match_phrase" if phrase else "match", "query")
    if params.get("query") is None:
        raise bad_request("No text specified for text query", "parsing_exception")
    return match_field(s, field, params, phrase=phrase)


def q_multi_match(body, s):
    if body.get("query") is None:
        raise bad_request("No text specified for multi_match query", "parsing_exception")
    patterns = body.get("fields") or ["*"]
    mapped = list(leaf_fields(s.index.mappings.get("properties", {})))
    matchers = []
    for pattern in patterns:
        name, _, weight = pattern.partition("^")
        names = [f for f in mapped if fnmatch.fnmatchcase(f, name)] if "*" in name else [name]
        for field in names:
            params = dict(body, boost=float(weight or 1.0) * float(body.get("boost", 1.0)))
            matchers.append(match_field(s, field, params, lenient="*" in name, phrase=body.get("type") == "phrase"))
    kind, tie = body.get("type", "best_fields"), float(body.get("tie_breaker", 0.0))

    def run(doc):
        scores = [m(doc) for m in matchers]
        scores = [x for x in scores if x is not None]
        if not scores:
            return None
        if kind == "most_fields":
            return sum(scores)
        best = max(scores)
        return best + tie * (sum(scores) - best)
    return run


def q_constant_score(body, s):
    inner, boost = compile_query(body.get("filter"), s), float(body.get("boost", 1.0))
    return lambda doc: boost if inner(doc) is not None else None


QUERIES = {"match_all": q_match_all, "match_none": q_match_none, "bool": q_bool, "term": q_term,
           "terms": q_terms, "range": q_range, "exists": q_exists, "ids": q_ids, "match": q_match,
           "match_phrase": lambda b, s: q_match(b, s, phrase=True), "multi_match": q_multi_match,
           "constant_score": q_constant_score}


def compile_query(query, searcher):
    if not isinstance(query, dict) or len(query) != 1:
        raise bad_request("[_na] query malformed, must start with start_object and hold exactly one query",
                          "parsing_exception")
    kind, body = next(iter(query.items()))
    if kind not in QUERIES:
        raise bad_request(f"unknown query [{kind}]", "parsing_exception")
    if not isinstance(body, dict):
        raise bad_request(f"[{kind}] query malformed, no start_object after query name", "parsing_exception")
    return QUERIES[kind](body, searcher)


# ---------------------------------------------------------------------------------------------
# Sorting and _source filtering
def parse_sort(spec):
    """[(field, order, missing, mode, unmapped_type)] from every sort syntax of the search API."""
    out = []
    for item in spec if isinstance(spec, list) else [spec]:
        if isinstance(item, str):
            field, opts = item, {}
        elif isinstance(item, dict) and len(item) == 1:
            field, opts = next(iter(item.items()))
            opts = {"order": opts} if isinstance(opts, str) else opts
        else:
            raise bad_request("malformed sort", "parsing_exception")
        order = str(opts.get("order", "desc" if field == "_score" else "asc")).lower()
        if order not in ("asc", "desc"):
            raise bad_request(f"Unknown SortOrder [{order}]")
        out.append((field, order, opts.get("missing", "_last"), opts.get("mode"), opts.get("unmapped_type")))
    return out


def sort_key_values(hit, sorts, searchers):
    index, doc, score, order_no = hit
    s, keys = searchers[index.name], []
    for field, order, missing, mode, unmapped in sorts:
        if field == "_score":
            keys.append(score)
        elif field == "_doc":
            keys.append(order_no)
        else:
            values = s.values(doc, field)[1]
            if not values:
                keys.append(None)
            elif mode == "avg" or mode == "median" or mode == "sum":
                nums = sorted(values)
                keys.append(sum(nums) if mode == "sum" else sum(nums) / len(nums) if mode == "avg" else nums[len(nums) // 2])
            else:
                keys.append(min(values) if (mode or ("min" if order == "asc" else "max")) == "min" else max(values))
    return keys


def compare_hits(sorts):
    def cmp(a, b):
        for (field, order, missing, _, _), x, y in zip(sorts, a[0], b[0]):
            if x == y:
                continue
            if x is None or y is None:  # "_first" / "_last" hold for both orders
                first = missing == "_first"
                return (-1 if first else 1) if x is None else (1 if first else -1)
            result = -1 if x < y else 1
            return result if order == "asc" else -result
        return a[1] - b[1]
    return cmp


def check_sorts(sorts, searchers):
    for field, order, missing, mode, unmapped in sorts:
        if field in ("_score", "_doc", "_id"):
            continue
        for s in searchers.values():
            entry, _ = s.entry(field)
            if entry is None and unmapped is None:
                raise EsError(400, "search_phase_execution_exception", "all shards failed",
                              cause={"type": "query_shard_exception", "reason": f"No mapping found for [{field}] in order to sort on",
                                     "index": s.index.name})
            if entry is not None and field_type(entry) in ("text", "match_only_text") and not entry.get("fielddata"):
                raise EsError(400, "search_phase_execution_exception", "all shards failed", cause={
                    "type": "illegal_argument_exception",
                    "reason": "Text fields are not optimised for operations that require per-document field data like "
                              "aggregations and sorting, so these operations are disabled by default. Please use a keyword "
                              f"field instead. Alternatively, set fielddata=true on [{field}] in order to load field data "
                              "by uninverting the inverted index. Note that this can use significant memory."})


def filter_source(source, includes, excludes, prefix=""):
    out = {}
    for key, value in source.items():
        path = prefix + key
        if any(fnmatch.fnmatchcase(path, p) for p in excludes):
            continue
        if not includes or any(fnmatch.fnmatchcase(path, p) for p in includes):
            out[key] = filter_source(value, [], excludes, path + ".") if isinstance(value, dict) else value
        elif isinstance(value, dict):
            inner = filter_source(value, includes, excludes, path + ".")
            if inner:
                out[key] = inner
    return out


def source_filter(spec):
    """None (no _source), or (includes, excludes)."""
    if spec is None or spec is True:
        return [], []
    if spec is False:
        return None
    if isinstance(spec, str):
        return [spec], []
    if isinstance(spec, list):
        return spec, []
    as_list = lambda v: [v] if isinstance(v, str) else list(v or [])
    return as_list(spec.get("includes", spec.get("include"))), as_list(spec.get("excludes", spec.get("exclude")))


# ---------------------------------------------------------------------------------------------
# The node: routing of the REST API
SEARCH_KEYS = {"query", "from", "size", "sort", "_source", "track_total_hits", "track_scores", "timeout",
               "min_score", "version", "seq_no_primary_term", "terminate_after", "stats"}
UNSUPPORTED_SEARCH_KEYS = {"aggs", "aggregations", "highlight", "suggest", "collapse", "search_after", "rescore",
                           "script_fields", "docvalue_fields", "stored_fields", "post_filter", "pit", "explain",
                           "indices_boost", "profile", "runtime_mappings", "fields", "slice"}


class Node:
    def __init__(self):
        self.lock = threading.RLock()
        self.indices = {}

    # --- helpers
    def get_index(self, name):
        if name not in self.indices:
            raise index_not_found(name)
        return self.indices[name]

    def resolve(self, expression):
        """The indices named by a comma list with wildcards; missing concrete names are errors."""
        names = []
        for part in (expression or "_all").split(","):
            if part in ("_all", "*"):
                names += list(self.indices)
            elif "*" in part or "?" in part:
                names += [n for n in self.indices if fnmatch.fnmatchcase(n, part)]
            elif part in self.indices:
                names.append(part)
            else:
                raise index_not_found(part)
        return [self.indices[n] for n in dict.fromkeys(names)]

    def auto_index(self, name):
        if name not in self.indices:
            self.create_index(name, {})
        return self.indices[name]

    @staticmethod
    def check_name(name):
        if (name != name.lower() or name.startswith(("_", "-", "+")) or name in (".", "..")
                or re.search(r'[\\/*?"<>| ,#:]', name) or len(name.encode()) > 255):
            raise EsError(400, "invalid_index_name_exception",
                          f"Invalid index name [{name}], must be lowercase and must not contain the characters "
                          "[\\, /, *, ?, \", <, >, |,  , ,, #, :] or start with [_, -, +]",
                          index=name, index_uuid="_na_")

    def create_index(self, name, body):
        self.check_name(name)
        if name in self.indices:
            index = self.indices[name]
            raise EsError(400, "resource_already_exists_exception",
                          f"index [{name}/{index.settings['index']['uuid']}] already exists",
                          index=name, index_uuid=index.settings["index"]["uuid"])
        unknown = set(body) - {"settings", "mappings", "aliases"}
        if unknown:
            raise bad_request(f"unknown key [{sorted(unknown)[0]}] for create index", "parse_exception")
        settings = normalize_settings(body.get("settings"), name)
        mappings = copy.deepcopy(body.get("mappings") or {})
        check_analysis(settings)
        check_mappings(mappings, settings)
        self.indices[name] = Index(name, settings, mappings, body.get("aliases") or {})
        return {"acknowledged": True, "shards_acknowledged": True, "index": name}

    def put_mapping(self, index, body):
        merged = copy.deepcopy(index.mappings)
        props = merged.setdefault("properties", {})
        for field, entry in (body.get("properties") or {}).items():
            old = props.get(field)
            if old is not None and field_type(old) != field_type(entry):
                raise bad_request(f"mapper [{field}] cannot be changed from type [{field_type(old)}] to [{field_type(entry)}]")
            props[field] = deep_merge(old, entry) if old else entry
        for key, value in body.items():
            if key != "properties":
                merged[key] = value
        check_mappings(merged, index.settings)
        index.mappings = merged
        return {"acknowledged": True}

    def health(self, expression, params):
        indices = self.resolve(expression) if expression else list(self.indices.values())
        shards = sum(int(i.settings["index"]["number_of_shards"]) for i in indices)
        body = {"cluster_name": CLUSTER_NAME, "status": "green", "timed_out": False, "number_of_nodes": 1,
                "number_of_data_nodes": 1, "active_primary_shards": shards, "active_shards": shards,
                "relocating_shards": 0, "initializing_shards": 0, "unassigned_shards": 0,
                "delayed_unassigned_shards": 0, "number_of_pending_tasks": 0, "number_of_in_flight_fetch": 0,
                "task_max_waiting_in_queue_millis": 0, "active_shards_percent_as_number": 100.0}
        if params.get("level") in ("indices", "shards"):
            body["indices"] = {i.name: {"status": "green", "number_of_shards": int(i.settings["index"]["number_of_shards"]),
                                        "number_of_replicas": int(i.settings["index"]["number_of_replicas"]),
                                        "active_primary_shards": int(i.settings["index"]["number_of_shards"]),
                                        "active_shards": int(i.settings["index"]["number_of_shards"]),
                                        "relocating_shards": 0, "initializing_shards": 0, "unassigned_shards": 0}
                               for i in indices}
        return body

    def matching(self, indices, query):
        """(index, doc, score, order) of every visible document that matches `query`."""
        hits, searchers = [], {}
        for index in indices:
            index.maybe_refresh()
            s = searchers[index.name] = Searcher(index)
            match = compile_query(query if query is not None else {"match_all": {}}, s)
            for doc in s.docs.values():
                score = match(doc)
                if score is not None:
                    hits.append((index, doc, score, doc.seq_no))
        return hits, searchers

    def search(self, indices, body, params):
        started = time.monotonic()
        unsupported = set(body) & UNSUPPORTED_SEARCH_KEYS
        if unsupported:
            raise bad_request(f"[{sorted(unsupported)[0]}] is not supported by this search stand-in")
        unknown = set(body) - SEARCH_KEYS
        if unknown:
            raise bad_request(f"Unknown key for a START_OBJECT in [{sorted(unknown)[0]}].", "parsing_exception")
        if "q" in params or "scroll" in params:
            raise bad_request("the q and scroll parameters are not supported by this search stand-in")
        from_ = int(body.get("from", params.get("from", 0)))
        size = int(body.get("size", params.get("size", 10)))
        if from_ < 0 or size < 0:
            raise bad_request("[from] parameter cannot be negative" if from_ < 0 else "[size] parameter cannot be negative")
        for index in indices:
            window = int(index.settings["index"].get("max_result_window", 10000))
            if from_ + size > window:
                raise EsError(400, "search_phase_execution_exception", "all shards failed", cause={
                    "type": "illegal_argument_exception",
                    "reason": f"Result window is too large, from + size must be less than or equal to: [{window}] but was "
                              f"[{from_ + size}]. See the scroll api for a more efficient way to request large data sets. "
                              "This limit can be set by changing the [index.max_result_window] index level setting."})
        hits, searchers = self.matching(indices, body.get("query"))
        if body.get("min_score") is not None:
            hits = [h for h in hits if h[2] >= float(body["min_score"])]
        sorts = parse_sort(body["sort"]) if body.get("sort") is not None else None
        if sorts:
            check_sorts(sorts, searchers)
        keyed = [(sort_key_values(h, sorts or [("_score", "desc", "_last", None, None)], searchers), h[3], h) for h in hits]
        keyed.sort(key=functools.cmp_to_key(compare_hits(sorts or [("_score", "desc", "_last", None, None)])))
        scored = not sorts or any(f == "_score" for f, *_ in sorts) or body.get("track_scores")
        wanted = source_filter(body.get("_source", True))
        page = []
        for keys, _, (index, doc, score, _) in keyed[from_:from_ + size]:
            hit = {"_index": index.name, "_type": "_doc", "_id": doc.id, "_score": score if scored else None}
            if body.get("version"):
                hit["_version"] = doc.version
            if body.get("seq_no_primary_term"):
                hit.update(_seq_no=doc.seq_no, _primary_term=1)
            if wanted is not None:
                hit["_source"] = filter_source(doc.source, *wanted) if wanted != ([], []) else doc.source
            if sorts:
                hit["sort"] = keys
            page.append(hit)
        result = {"max_score": max((h[2] for h in hits), default=None) if scored else None, "hits": page}
        track = body.get("track_total_hits", params.get("track_total_hits", 10000))
        track = {"true": True, "false": False}.get(track, track) if isinstance(track, str) else track
        if track is True:
            result = {"total": {"value": len(hits), "relation": "eq"}, **result}
        elif track is not False:
            limit = int(track)
            result = {"total": {"value": min(len(hits), limit), "relation": "eq" if len(hits) <= limit else "gte"}, **result}
        return {"took": int((time.monotonic() - started) * 1000), "timed_out": False,
                "_shards": {"total": len(indices), "successful": len(indices), "skipped": 0, "failed": 0},
                "hits": result}

    def bulk(self, default_index, raw, params):
        started, items, errors, touched = time.monotonic(), [], False, set()
        lines = raw.decode("utf-8-sig").split("\n")
        i = 0
        while i < len(lines):
            line, i = lines[i].strip(), i + 1
            if not line:
                continue
            try:
                meta = json.loads(line)
            except ValueError as e:
                raise bad_request(f"Malformed action/metadata line [{i}], {e}")
            if not isinstance(meta, dict) or len(meta) != 1:
                raise bad_request(f"Malformed action/metadata line [{i}], expected START_OBJECT or END_OBJECT")
            action, opts = next(iter(meta.items()))
            if action not in ("index", "create", "update", "delete"):
                raise bad_request(f"Malformed action/metadata line [{i}], expected field [create], [delete], [index] "
                                  f"or [update] but found [{action}]")
            name, doc_id = opts.get("_index") or default_index, opts.get("_id")
            if not name:
                raise EsError(400, "action_request_validation_exception", "Validation Failed: 1: index is missing;")
            source = None
            if action != "delete":
                while i < len(lines) and not lines[i].strip():
                    i += 1
                if i >= len(lines):
                    raise bad_request(f"The bulk request must be terminated by a newline [\\n]" if i else "missing source")
                try:
                    source = json.loads(lines[i])
                except ValueError as e:
                    raise bad_request(f"Malformed source line [{i + 1}], {e}", "mapper_parsing_exception")
                i += 1
            doc_id = None if doc_id is None else str(doc_id)
            item_params = {k: str(opts[k]) for k in ("if_seq_no", "if_primary_term") if k in opts}
            try:
                if action in ("update", "delete") and not doc_id:
                    raise EsError(400, "action_request_validation_exception", "Validation Failed: 1: id is missing;")
                index = self.get_index(name) if action == "delete" else self.auto_index(name)
                if action == "delete":
                    status, result = index.delete_doc(doc_id, item_params)
                elif action == "update":
                    status, result = index.update_doc(doc_id, source, item_params)
                else:
                    status, result = index.index_doc(doc_id, source, item_params, op_type=action)
                touched.add(index)
                items.append({action: {**result, "status": status}})
            except EsError as e:
                errors = True
                items.append({action: {"_index": name, "_type": "_doc", "_id": doc_id, "status": e.status, "error": e.error()}})
        if params.get("refresh") in ("", "true", "wait_for"):
            for index in touched:
                index.refresh()
        return {"took": int((time.monotonic() - started) * 1000), "errors": errors, "items": items}

    def handle(self, method, path, params, raw):
        parts = [unquote(p) for p in path.strip("/").split("/") if p]

        def body():
            if not raw.strip():
                return {}
            try:
                return json.loads(raw.decode("utf-8-sig"))
            except ValueError as e:
                raise EsError(400, "parsing_exception", f"Failed to parse request body: {e}")

        def refreshed(index, answer):
            if params.get("refresh") in ("", "true", "wait_for"):
                index.refresh()
            return answer

        def allowed(*methods):
            if method not in methods:
                raise EsError(405, "method_not_allowed",
                              f"Incorrect HTTP method for uri [{path}] and method [{method}], allowed: {list(methods)}")

        with self.lock:
            if not parts:
                allowed("GET", "HEAD")
                return 200, {"name": NODE_NAME, "cluster_name": CLUSTER_NAME, "cluster_uuid": CLUSTER_UUID,
                             "version": {"number": VERSION, "build_flavor": "default", "build_type": "tar",
                                         "build_hash": "8d61b4f7ddf931f219e3745f295ed2bbc50c8e84",
                                         "build_date": "2022-06-23T21:57:28.736740635Z", "build_snapshot": False,
                                         "lucene_version": "8.11.1", "minimum_wire_compatibility_version": "6.8.0",
                                         "minimum_index_compatibility_version": "6.0.0-beta1"},
                             "tagline": "You Know, for Search"}
            head = parts[0]
            if head == "_cluster" and len(parts) in (2, 3) and parts[1] == "health":
                allowed("GET")
                return 200, self.health(parts[2] if len(parts) == 3 else None, params)
            if head == "_bulk" and len(parts) == 1:
                allowed("POST", "PUT")
                return 200, self.bulk(None, raw, params)
            if head == "_analyze" or (len(parts) == 2 and parts[1] == "_analyze"):
                allowed("GET", "POST")
                request = body()
                if len(parts) == 2 and request.get("field"):
                    s = Searcher(self.get_index(head))
                    entry, _ = s.entry(request["field"])
                    tokens = analyze((entry or {}).get("analyzer", "standard"), str(request.get("text", "")), s.custom)
                else:
                    custom = custom_analyzers(self.get_index(head).settings) if len(parts) == 2 else {}
                    analyzer = request.get("analyzer", "standard")
                    if analyzer not in BUILTIN_ANALYZERS and analyzer not in custom:
                        raise bad_request(f"failed to find global analyzer [{analyzer}]")
                    texts = request.get("text", "")
                    tokens = [t for x in (texts if isinstance(texts, list) else [texts]) for t in analyze(analyzer, str(x), custom)]
                return 200, {"tokens": [{"token": t, "position": n} for n, t in enumerate(tokens)]}
            if head in ("_search", "_count", "_refresh", "_mapping", "_delete_by_query"):
                parts = ["_all"] + parts
                head = "_all"
            if head.startswith("_") and head != "_all":
                raise bad_request(f"no handler found for uri [{path}] and method [{method}]")
            rest = parts[1:]

            if not rest:  # /{index}
                if method == "PUT":
                    return 200, self.create_index(head, body())
                allowed("GET", "HEAD", "DELETE")
                indices = self.resolve(head)
                if method == "DELETE":
                    for index in indices:
                        del self.indices[index.name]
                    return 200, {"acknowledged": True}
                if method == "HEAD":
                    return (200 if indices else 404), None
                return 200, {i.name: i.state() for i in indices}
            action = rest[0]
            if action == "_refresh" and len(rest) == 1:
                allowed("GET", "POST")
                indices = self.resolve(head)
                for index in indices:
                    index.refresh()
                return 200, {"_shards": {"total": len(indices), "successful": len(indices), "failed": 0}}
            if action == "_mapping" and len(rest) == 1:
                if method in ("PUT", "POST"):
                    return 200, [self.put_mapping(i, body()) for i in self.resolve(head)][-1]
                allowed("GET")
                return 200, {i.name: {"mappings": i.mappings} for i in self.resolve(head)}
            if action == "_settings" and len(rest) == 1:
                allowed("GET")
                return 200, {i.name: {"settings": i.settings} for i in self.resolve(head)}
            if action == "_search" and len(rest) == 1:
                allowed("GET", "POST")
                return 200, self.search(self.resolve(head), body(), params)
            if action == "_count" and len(rest) == 1:
                allowed("GET", "POST")
                request = body()
                if set(request) - {"query"}:
                    raise bad_request(f"request does not support [{sorted(set(request) - {'query'})[0]}]", "parsing_exception")
                indices = self.resolve(head)
                hits, _ = self.matching(indices, request.get("query"))
                return 200, {"count": len(hits), "_shards": {"total": len(indices), "successful": len(indices),
                                                             "skipped": 0, "failed": 0}}
            if action == "_delete_by_query" and len(rest) == 1:
                allowed("POST")
                started, request = time.monotonic(), body()
                if "query" not in request:
                    raise EsError(400, "action_request_validation_exception", "Validation Failed: 1: query is missing;")
                hits, _ = self.matching(self.resolve(head), request["query"])
                deleted = sum(1 for index, doc, _, _ in hits if index.delete_doc(doc.id, {})[0] == 200)
                for index in {h[0] for h in hits}:
                    if params.get("refresh") in ("", "true"):
                        index.refresh()
                return 200, {"took": int((time.monotonic() - started) * 1000), "timed_out": False, "total": len(hits),
                             "deleted": deleted, "batches": 1 if hits else 0, "version_conflicts": 0, "noops": 0,
                             "retries": {"bulk": 0, "search": 0}, "throttled_millis": 0, "requests_per_second": -1.0,
                             "throttled_until_millis": 0, "failures": []}
            if action == "_bulk" and len(rest) == 1:
                allowed("POST", "PUT")
                return 200, self.bulk(head, raw, params)
            if action == "_doc" and len(rest) == 1:  # POST /{index}/_doc: id generated
                allowed("POST")
                index = self.auto_index(head)
                status, result = index.index_doc(None, body(), params)
                return status, refreshed(index, result)
            if action in ("_doc", "_create", "_update") and len(rest) == 2:
                doc_id = rest[1]
                if action == "_update":
                    allowed("POST")
                    index = self.auto_index(head)
                    status, result = index.update_doc(doc_id, body(), params)
                    return status, refreshed(index, result)
                if action == "_create" or method in ("PUT", "POST"):
                    allowed("PUT", "POST")
                    op = "create" if action == "_create" or params.get("op_type") == "create" else "index"
                    index = self.auto_index(head)
                    status, result = index.index_doc(doc_id, body(), params, op_type=op)
                    return status, refreshed(index, result)
                index = self.get_index(head)
                if method == "DELETE":
                    status, result = index.delete_doc(doc_id, params)
                    return status, refreshed(index, result)
                allowed("GET", "HEAD")
                doc = index.docs.get(doc_id)
                if doc is None:
                    return 404, {"_index": index.name, "_type": "_doc", "_id": doc_id, "found": False}
                found = {"_index": index.name, "_type": "_doc", "_id": doc_id, "_version": doc.version,
                         "_seq_no": doc.seq_no, "_primary_term": 1, "found": True}
                wanted = source_filter({"true": True, "false": False}.get(params.get("_source"), True))
                if wanted is not None:
                    found["_source"] = doc.source
                return 200, found
            raise bad_request(f"no handler found for uri [{path}] and method [{method}]")


# ---------------------------------------------------------------------------------------------
# HTTP
NODE = Node()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "search-node-standin"

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():  # trailers
                        pass
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Content-Encoding", "").lower() == "gzip":
            data = gzip.decompress(data)
        return data

    def handle_any(self):
        url = urlsplit(self.path)
        params = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        try:
            status, payload = NODE.handle(self.command, url.path, params, self.read_body())
        except EsError as e:
            status, payload = e.status, e.body()
        except Exception as e:  # a bug in the stand-in: answer it like a node would answer a failure
            status, payload = 500, EsError(500, "exception", f"{type(e).__name__}: {e}").body()
        pretty = "pretty" in params and params["pretty"] != "false"
        data = b"" if payload is None else json.dumps(payload, ensure_ascii=False, indent=2 if pretty else None).encode()
        self.send_response(status)
        self.send_header("X-elastic-product", "Elasticsearch")
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_GET = do_HEAD = do_PUT = do_POST = do_DELETE = handle_any

    def log_request(self, code="-", size="-"):
        sys.stderr.write(f"search-node {self.client_address[0]} {self.command} {self.path} {code}\n")

    def log_error(self, *args):
        pass  # the request line is logged once by log_request


def serve(handler, default_port, name):
    parser = argparse.ArgumentParser(description=f"{name} (a local stand-in, not the real product)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=default_port)
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), handler)
    server.daemon_threads = True
    stop = lambda *_: threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    sys.stderr.write(f"{name} listening on http://{args.host}:{server.server_address[1]}\n")
    try:
        server.serve_forever()
    finally:
        server.server_close()


if __name__ == "__main__":
    serve(Handler, 9200, "search node stand-in")
