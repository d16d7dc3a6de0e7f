// STAND-IN ODBC DRIVER, not Microsoft's: registered by install.sh under the names of the Access Text
// and Excel drivers, which exist only on Windows. It carries out the statements the library sends on
// real files: text files in the Dbq folder shaped by schema.ini, or the sheets of the Dbq .xlsx
// workbook, read with liborcus and written with libxlsxwriter.
#include <sql.h>
#include <sqlext.h>
#include <orcus/orcus_xlsx.hpp>
#include <orcus/spreadsheet/document.hpp>
#include <orcus/spreadsheet/factory.hpp>
#include <orcus/spreadsheet/sheet.hpp>
#include <ixion/model_context.hpp>
#include <ixion/cell_access.hpp>
#include <xlsxwriter.h>
#include <algorithm>
#include <charconv>
#include <codecvt>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <locale>
#include <regex>
#include <sstream>
#include <stdexcept>
#include <string>
#include <vector>

namespace fs = std::filesystem;
using Error = std::runtime_error;

struct Cell { std::string s; bool num = false; double d = 0; };  // an empty s is NULL
struct Table { std::string name; std::vector<std::string> cols; std::vector<std::vector<Cell>> rows; };
struct Format { char delim = ','; bool header = true; char dec = '.'; };

// One struct serves every handle type: environment, connection and statement.
struct Handle {
    std::string state, msg;              // the last diagnostic record
    Handle* conn = nullptr;              // statement: its connection
    std::string dbq; bool excel = false; // connection
    std::vector<Table> book;             // connection: the workbook's sheets, or the text files in use
    Table res; long row = -1; SQLLEN count = -1; int col = 0; size_t off = 0;  // statement
};

static std::string lower(std::string s) { for (auto& c : s) c = (char)tolower((unsigned char)c); return s; }
static std::string trim(const std::string& s) {
    auto b = s.find_first_not_of(" \t\r\n"), e = s.find_last_not_of(" \t\r\n");
    return b == std::string::npos ? "" : s.substr(b, e - b + 1);
}
static std::string text(SQLCHAR* p, SQLINTEGER len) {
    return p ? (len == SQL_NTS ? std::string((char*)p) : std::string((char*)p, len)) : "";
}
// A cell read from text: a number when it is written with the decimal sign dec.
static Cell parse(const std::string& s, char dec) {
    Cell c{s}; std::string t = s;
    if (dec != '.') { if (t.find('.') != std::string::npos) return c; std::replace(t.begin(), t.end(), dec, '.'); }
    auto r = std::from_chars(t.data(), t.data() + t.size(), c.d);
    c.num = !t.empty() && r.ec == std::errc() && r.ptr == t.data() + t.size();
    return c;
}
static bool numeric(const Table& t, size_t col) {
    bool any = false;
    for (auto& r : t.rows) { if (r[col].s.empty()) continue; if (!r[col].num) return false; any = true; }
    return any;
}
// The sheet a table name means: quotes and one trailing '$' taken off.
static std::string sheet(std::string n) {
    if (n.size() > 1 && n.front() == '\'' && n.back() == '\'') n = n.substr(1, n.size() - 2);
    if (!n.empty() && n.back() == '$') n.pop_back();
    return n;
}

static Format schema(const Handle* c, const std::string& file) {
    Format f; std::ifstream in(fs::path(c->dbq) / "schema.ini"); std::string line; bool mine = false;
    while (std::getline(in, line)) {
        line = trim(line);
        if (!line.empty() && line[0] == '[') { mine = lower(line) == "[" + lower(file) + "]"; continue; }
        auto eq = line.find('=');
        if (!mine || eq == std::string::npos) continue;
        std::string key = lower(trim(line.substr(0, eq))), val = trim(line.substr(eq + 1));
        if (key == "format") f.delim = val.rfind("Delimited(", 0) == 0 && val.size() > 11 ? val[10] : ',';
        else if (key == "colnameheader") f.header = lower(val) == "true";
        else if (key == "decimalsymbol" && !val.empty()) f.dec = val[0];
    }
    return f;
}

static Table readCsv(const Handle* c, const std::string& name) {
    Format f = schema(c, name);
    std::ifstream in(fs::path(c->dbq) / name, std::ios::binary);
    std::stringstream ss; ss << in.rdbuf(); std::string s = ss.str();
    std::vector<std::vector<std::string>> recs; std::vector<std::string> rec; std::string field; bool quoted = false;
    auto endRecord = [&] { rec.push_back(field); field.clear(); if (rec.size() > 1 || !rec[0].empty()) recs.push_back(rec); rec.clear(); };
    for (size_t i = 0; i < s.size(); i++) {
        char ch = s[i];
        if (quoted) { if (ch != '"') field += ch; else if (i + 1 < s.size() && s[i + 1] == '"') field += s[++i]; else quoted = false; }
        else if (ch == '"') quoted = true;
        else if (ch == f.delim) { rec.push_back(field); field.clear(); }
        else if (ch == '\n') endRecord();
        else if (ch != '\r') field += ch;
    }
    if (!field.empty() || !rec.empty()) endRecord();
    Table t{name};
    size_t width = 0;
    for (auto& r : recs) width = std::max(width, r.size());
    for (size_t i = 0; i < width; i++) t.cols.push_back(f.header && i < recs[0].size() ? recs[0][i] : "F" + std::to_string(i + 1));
    for (size_t i = f.header ? 1 : 0; i < recs.size(); i++) {
        t.rows.emplace_back();
        for (size_t j = 0; j < width; j++) t.rows.back().push_back(parse(j < recs[i].size() ? recs[i][j] : "", f.dec));
    }
    return t;
}

static void writeCsv(const Handle* c, const Table& t) {
    Format f = schema(c, t.name);
    std::ofstream out(fs::path(c->dbq) / t.name, std::ios::binary);
    auto line = [&](const std::vector<std::string>& v) {
        for (size_t i = 0; i < v.size(); i++) {
            bool q = v[i].find_first_of(std::string("\"\r\n") + f.delim) != std::string::npos;
            out << (i ? std::string(1, f.delim) : "") << (q ? "\"" + std::regex_replace(v[i], std::regex("\""), "\"\"") + "\"" : v[i]);
        }
        out << "\r\n";
    };
    if (f.header) line(t.cols);
    for (auto& r : t.rows) { std::vector<std::string> v; for (auto& cell : r) v.push_back(cell.s); line(v); }
    if (!out) throw Error("cannot write " + (fs::path(c->dbq) / t.name).string());
}

static void readBook(Handle* c) {
    orcus::spreadsheet::document doc({1048576, 16384});
    orcus::spreadsheet::import_factory factory(doc);
    orcus::orcus_xlsx(&factory).read_file(c->dbq);
    auto& cx = doc.get_model_context();
    for (size_t i = 0; i < doc.get_sheet_count(); i++) {
        Table t{std::string(doc.get_sheet_name(i))};
        auto range = doc.get_sheet(i)->get_data_range();
        for (int r = 0; r <= range.last.row; r++) {
            std::vector<Cell> row;
            for (int col = 0; col <= range.last.column; col++) {
                auto a = cx.get_cell_access({(ixion::sheet_t)i, r, col});
                Cell cell;
                if (a.get_value_type() == ixion::cell_value_t::string) cell.s = a.get_string_value();
                else if (a.get_value_type() == ixion::cell_value_t::numeric) {
                    char b[32]; cell.d = a.get_numeric_value(); cell.num = true;
                    cell.s.assign(b, std::to_chars(b, b + sizeof b, cell.d).ptr);
                }
                if (r) row.push_back(cell); else t.cols.push_back(cell.s);
            }
            if (r) t.rows.push_back(row);
        }
        c->book.push_back(t);
    }
}

static void writeBook(const Handle* c) {
    lxw_workbook* wb = workbook_new(c->dbq.c_str());
    if (!wb) throw Error("cannot write " + c->dbq);
    for (auto& t : c->book) {
        lxw_worksheet* ws = workbook_add_worksheet(wb, t.name.c_str());
        if (!ws) { workbook_close(wb); throw Error("invalid sheet name " + t.name); }
        for (size_t j = 0; j < t.cols.size(); j++) worksheet_write_string(ws, 0, j, t.cols[j].c_str(), nullptr);
        for (size_t i = 0; i < t.rows.size(); i++)
            for (size_t j = 0; j < t.rows[i].size(); j++) {
                const Cell& cell = t.rows[i][j];
                if (cell.num) worksheet_write_number(ws, i + 1, j, cell.d, nullptr);
                else if (!cell.s.empty()) worksheet_write_string(ws, i + 1, j, cell.s.c_str(), nullptr);
            }
    }
    if (workbook_close(wb) != LXW_NO_ERROR) throw Error("cannot write " + c->dbq);
}

// The table a name means, or null: a sheet of the workbook, or the text file, read anew.
static Table* find(Handle* c, const std::string& name) {
    if (c->excel) {
        for (auto& t : c->book) if (lower(t.name) == lower(sheet(name))) return &t;
        return nullptr;
    }
    c->book.clear();
    if (!fs::exists(fs::path(c->dbq) / name)) return nullptr;
    c->book.push_back(readCsv(c, name));
    return &c->book.back();
}
static Table* need(Handle* c, const std::string& name) {
    if (Table* t = find(c, name)) return t;
    throw Error("table not found: " + name);
}
static void save(Handle* c, const Table& t) { if (c->excel) writeBook(c); else writeCsv(c, t); }

static std::vector<std::string> all(const std::string& s, const std::regex& re) {
    std::vector<std::string> v;
    for (std::sregex_iterator i(s.begin(), s.end(), re), e; i != e; ++i) v.push_back((*i)[1]);
    return v;
}

static void execute(Handle* s, const std::string& sql) {
    static const std::regex select(R"(\s*select\s+\*\s+from\s+\[([^\]]+)\]\s*;?\s*)", std::regex::icase),
        create(R"(\s*create\s+table\s+\[([^\]]+)\]\s*\((.*)\)\s*;?\s*)", std::regex::icase),
        insert(R"(\s*insert\s+into\s+\[([^\]]+)\]\s*\(([^)]*)\)\s*values\s*\((.*)\)\s*;?\s*)", std::regex::icase),
        name(R"(\[([^\]]+)\])"), value(R"('((?:[^']|'')*)')");
    Handle* c = s->conn; std::smatch m;
    if (std::regex_match(sql, m, select)) s->res = *need(c, m[1]);
    else if (std::regex_match(sql, m, create)) {
        if (find(c, m[1])) throw Error("table already exists: " + m[1].str());
        c->book.push_back(Table{c->excel ? sheet(m[1]) : m[1].str(), all(m[2], name)});
        save(c, c->book.back());
    } else if (std::regex_match(sql, m, insert)) {
        Table* t = need(c, m[1]);
        auto cols = all(m[2], name), vals = all(m[3], value);
        if (cols.size() != vals.size()) throw Error("column and value counts differ");
        std::vector<Cell> row(t->cols.size());
        for (size_t i = 0; i < cols.size(); i++) {
            auto at = std::find_if(t->cols.begin(), t->cols.end(), [&](auto& n) { return lower(n) == lower(cols[i]); });
            if (at == t->cols.end()) throw Error("unknown column: " + cols[i]);
            row[at - t->cols.begin()].s = std::regex_replace(vals[i], std::regex("''"), "'");
        }
        t->rows.push_back(row);
        save(c, *t);
        s->count = 1;
    } else throw Error("statement not supported by the stand-in driver: " + sql);
}

static SQLRETURN fail(Handle* h, const char* state, const std::string& msg) {
    h->state = state; h->msg = "[EDI stand-in ODBC driver] " + msg;
    return SQL_ERROR;
}
template <class F> static SQLRETURN guard(SQLHANDLE handle, F f) {
    Handle* h = (Handle*)handle; h->state.clear(); h->msg.clear();
    try { return f(h); } catch (std::exception& e) { return fail(h, "HY000", e.what()); }
}
template <class L> static SQLRETURN put(const std::string& v, SQLPOINTER buf, SQLLEN len, L* out) {
    if (out) *out = (L)v.size();
    if (buf && len > 0) { size_t n = std::min(v.size(), (size_t)len - 1); memcpy(buf, v.data(), n); ((char*)buf)[n] = 0; }
    return buf && (SQLLEN)v.size() >= len ? SQL_SUCCESS_WITH_INFO : SQL_SUCCESS;
}

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT, SQLHANDLE in, SQLHANDLE* out) {
    *out = new Handle{"", "", (Handle*)in};
    return SQL_SUCCESS;
}
SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT, SQLHANDLE h) { delete (Handle*)h; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT h, SQLUSMALLINT option) {
    if (option == SQL_CLOSE) { ((Handle*)h)->res = Table(); ((Handle*)h)->row = -1; }
    return SQL_SUCCESS;
}
SQLRETURN SQL_API SQLSetConnectAttr(SQLHDBC, SQLINTEGER, SQLPOINTER, SQLINTEGER) { return SQL_SUCCESS; }
SQLRETURN SQL_API SQLSetStmtAttr(SQLHSTMT, SQLINTEGER, SQLPOINTER, SQLINTEGER) { return SQL_SUCCESS; }

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC h, SQLHWND, SQLCHAR* in, SQLSMALLINT inLen, SQLCHAR* out,
                                   SQLSMALLINT outMax, SQLSMALLINT* outLen, SQLUSMALLINT) {
    return guard(h, [&](Handle* c) {
        std::string s = text(in, inLen);
        static const std::regex pair(R"(([^=;]+)=(\{[^}]*\}|[^;]*))");
        for (std::sregex_iterator i(s.begin(), s.end(), pair), e; i != e; ++i) {
            std::string key = lower(trim((*i)[1]));
            if (key == "dbq") c->dbq = (*i)[2];
            if (key == "driver") c->excel = lower((*i)[2]).find("excel") != std::string::npos;
        }
        if (c->excel && fs::exists(c->dbq)) readBook(c);
        put(s, out, outMax, outLen);
        return SQL_SUCCESS;
    });
}
SQLRETURN SQL_API SQLDisconnect(SQLHDBC) { return SQL_SUCCESS; }

SQLRETURN SQL_API SQLGetInfo(SQLHDBC h, SQLUSMALLINT type, SQLPOINTER buf, SQLSMALLINT len, SQLSMALLINT* out) {
    switch (type) {
    case SQL_DRIVER_NAME: return put("libediodbc.so", buf, len, out);
    case SQL_DRIVER_ODBC_VER: return put("03.00", buf, len, out);
    case SQL_DBMS_VER: return put("01.00.0000", buf, len, out);
    }
    return fail((Handle*)h, "HY096", "information type not supported: " + std::to_string(type));
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT h, SQLCHAR* sql, SQLINTEGER len) {
    return guard(h, [&](Handle* s) {
        s->res = Table(); s->row = -1; s->count = -1;
        execute(s, text(sql, len));
        return SQL_SUCCESS;
    });
}
SQLRETURN SQL_API SQLTables(SQLHSTMT h, SQLCHAR*, SQLSMALLINT, SQLCHAR*, SQLSMALLINT, SQLCHAR*, SQLSMALLINT, SQLCHAR*, SQLSMALLINT) {
    Handle* s = (Handle*)h;
    s->res = Table{"", {"TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "TABLE_TYPE", "REMARKS"}}; s->row = -1;
    if (s->conn->excel)  // a text connection's book holds only the file last used, so it lists none
        for (auto& t : s->conn->book) {
            std::string name = t.name + "$";
            s->res.rows.push_back({{}, {}, {name.find(' ') == std::string::npos ? name : "'" + name + "'"}, {"TABLE"}, {}});
        }
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT h, SQLSMALLINT* n) { *n = (SQLSMALLINT)((Handle*)h)->res.cols.size(); return SQL_SUCCESS; }
SQLRETURN SQL_API SQLRowCount(SQLHSTMT h, SQLLEN* n) { *n = ((Handle*)h)->count; return SQL_SUCCESS; }
SQLRETURN SQL_API SQLMoreResults(SQLHSTMT) { return SQL_NO_DATA; }
SQLRETURN SQL_API SQLFetch(SQLHSTMT h) {
    Handle* s = (Handle*)h; s->col = 0;
    return ++s->row < (long)s->res.rows.size() ? SQL_SUCCESS : SQL_NO_DATA;
}

SQLRETURN SQL_API SQLColAttribute(SQLHSTMT h, SQLUSMALLINT col, SQLUSMALLINT field, SQLPOINTER buf,
                                  SQLSMALLINT len, SQLSMALLINT* out, SQLLEN* num) {
    Handle* s = (Handle*)h;
    if (col < 1 || col > s->res.cols.size()) return fail(s, "07009", "invalid column number");
    bool n = numeric(s->res, col - 1);
    SQLLEN v = 0;
    switch (field) {
    case SQL_DESC_NAME:
        return put(s->res.cols[col - 1], buf, len, out);
    case SQL_DESC_CONCISE_TYPE: v = n ? SQL_DOUBLE : SQL_VARCHAR; break;
    case SQL_COLUMN_PRECISION: v = n ? 15 : 255; break;
    case SQL_DESC_OCTET_LENGTH: v = n ? 8 : 510; break;
    case SQL_DESC_NULLABLE: v = SQL_NULLABLE; break;
    case SQL_DESC_UPDATABLE: v = SQL_ATTR_READWRITE_UNKNOWN; break;
    default: put("", buf, len, out);  // scale, auto-unique and the rest: 0 or empty
    }
    if (num) *num = v;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetData(SQLHSTMT h, SQLUSMALLINT col, SQLSMALLINT type, SQLPOINTER buf, SQLLEN len, SQLLEN* ind) {
    Handle* s = (Handle*)h;
    if (s->row < 0 || s->row >= (long)s->res.rows.size() || col < 1 || col > s->res.cols.size())
        return fail(s, "07009", "invalid column number or no current row");
    const Cell& c = s->res.rows[s->row][col - 1];
    if (col != s->col) { s->col = col; s->off = 0; }
    if (c.s.empty()) { if (ind) *ind = SQL_NULL_DATA; return SQL_SUCCESS; }
    if (type == SQL_C_DOUBLE) { *(double*)buf = c.d; if (ind) *ind = sizeof(double); return SQL_SUCCESS; }
    std::string bytes = c.s; size_t unit = 1;
    if (type == SQL_C_WCHAR) {
        std::u16string w = std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().from_bytes(c.s);
        bytes.assign((const char*)w.data(), w.size() * 2); unit = 2;
    }
    if (s->off && s->off >= bytes.size()) return SQL_NO_DATA;
    size_t left = bytes.size() - s->off, n = len >= (SQLLEN)unit ? std::min(left, (len / unit - 1) * unit) : 0;
    if (buf && len >= (SQLLEN)unit) { memcpy(buf, bytes.data() + s->off, n); memset((char*)buf + n, 0, unit); }
    if (ind) *ind = left;
    s->off += n;
    if (n == left) return SQL_SUCCESS;
    s->state = "01004"; s->msg = "string data, right truncated";
    return SQL_SUCCESS_WITH_INFO;
}

SQLRETURN SQL_API SQLGetDiagRec(SQLSMALLINT, SQLHANDLE h, SQLSMALLINT rec, SQLCHAR* state, SQLINTEGER* native,
                                SQLCHAR* msg, SQLSMALLINT len, SQLSMALLINT* out) {
    Handle* e = (Handle*)h;
    if (rec != 1 || e->state.empty()) return SQL_NO_DATA;
    if (state) put(e->state, state, 6, (SQLSMALLINT*)nullptr);
    if (native) *native = 0;
    return put(e->msg, msg, len, out);
}
SQLRETURN SQL_API SQLGetDiagField(SQLSMALLINT, SQLHANDLE h, SQLSMALLINT, SQLSMALLINT field, SQLPOINTER buf, SQLSMALLINT, SQLSMALLINT*) {
    if (field != SQL_DIAG_NUMBER) return SQL_NO_DATA;  // the driver manager reads the rest with SQLGetDiagRec
    *(SQLINTEGER*)buf = ((Handle*)h)->state.empty() ? 0 : 1;
    return SQL_SUCCESS;
}
