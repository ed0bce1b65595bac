// Part of the SQL Server stand-in: the procedures kept from db/schema.sql, the translation of the
// T-SQL that the schema and the program use into PostgreSQL, and the running of statements.
using System.Globalization;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed record ProcedureParam(string Name, string Type, string? Default, bool Output);

public sealed record Procedure(string Name, List<ProcedureParam> Params, List<string> Body);

public sealed class Catalog
{
    private const RegexOptions I = RegexOptions.IgnoreCase;
    private const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public Dictionary<string, Procedure> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);

    // PostgreSQL folds unquoted names to lower case: result columns get back the case written in the schema.
    private readonly Dictionary<string, string> _names = new();

    public static async Task<Catalog> LoadAsync(string schema, string connectionString)
    {
        var catalog = new Catalog();
        schema = Regex.Replace(schema, @"--[^\r\n]*", "");
        foreach (Match word in Regex.Matches(schema, @"[A-Za-z_]\w*"))
        {
            catalog._names.TryAdd(word.Value.ToLowerInvariant(), word.Value);
        }

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        // SQL Server converts text to the other types implicitly; SqlClient sends DBNull as text.
        foreach (var target in new[] { "date", "timestamp", "numeric", "boolean", "integer", "bigint" })
        {
            await using var cast = new NpgsqlCommand($"CREATE CAST (text AS {target}) WITH INOUT AS ASSIGNMENT", connection);
            await cast.ExecuteNonQueryAsync();
        }
        foreach (var batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
        {
            var text = batch.Trim();
            if (text.Length == 0) continue;
            var procedure = Regex.Match(text, @"^CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\s+BEGIN\b(.*)\bEND$", IS);
            if (procedure.Success)
            {
                var parameters = SplitTopLevel(procedure.Groups[2].Value, ',')
                    .Where(p => p.Trim().Length > 0)
                    .Select(p => Regex.Match(p.Trim(), @"^@(\w+)\s+(\w+(?:\s*\([^)]*\))?)(?:\s*=\s*(\S+))?(?:\s+(OUTPUT|OUT))?$", I))
                    .Select(m => new ProcedureParam(m.Groups[1].Value, m.Groups[2].Value,
                        m.Groups[3].Success ? m.Groups[3].Value : null, m.Groups[4].Success))
                    .ToList();
                catalog.Procedures[procedure.Groups[1].Value] =
                    new Procedure(procedure.Groups[1].Value, parameters, SplitStatements(procedure.Groups[3].Value));
                continue;
            }
            await using var command = new NpgsqlCommand(Translate(text), connection);
            await command.ExecuteNonQueryAsync();
        }
        return catalog;
    }

    public string NameOf(string column, string statement)
    {
        if (column == "?column?") return "";
        if (column != column.ToLowerInvariant()) return column;
        var written = Regex.Match(statement, $@"(?<![\w@]){Regex.Escape(column)}(?!\w)", I);
        if (written.Success) return written.Value;
        return _names.TryGetValue(column, out var name) ? name : column;
    }

    // Splits on separators outside quotes, brackets and parentheses.
    public static List<string> SplitTopLevel(string text, char separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c == '\'' || c == '"') quote = c;
            else if (c == '[') quote = ']';
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == separator && depth == 0)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    public static List<string> SplitStatements(string sql) =>
        SplitTopLevel(Regex.Replace(sql, @"--[^\r\n]*", ""), ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\[([^\]]+)\]", m => Regex.IsMatch(m.Groups[1].Value, @"^\w+$") ? m.Groups[1].Value : $"\"{m.Groups[1].Value}\"");
        sql = Regex.Replace(sql, @"\bdbo\.", "", I);
        sql = TranslateOpenJson(sql);
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,\s*([^,()]+?)\s*,\s*([^()]+?)\s*\)", "($3 + ($2) * INTERVAL '1 $1')", I);
        sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "LOCALTIMESTAMP", I);
        // lastval() returns the last value taken from any sequence in this PostgreSQL session,
        // whatever the table or scope, whereas SQL Server's SCOPE_IDENTITY is limited to identity
        // values inserted in the current scope.
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "lastval()", I);
        sql = Regex.Replace(sql, @"\b(YEAR|MONTH)\s*\(([^()]+)\)", "CAST(EXTRACT($1 FROM $2) AS INT)", I);
        // The seed and increment are dropped, so identities start at 1 and step by 1. BY DEFAULT
        // also lets an explicit value be inserted, which SQL Server refuses unless IDENTITY_INSERT
        // is on.
        sql = Regex.Replace(sql, @"\b(INT|BIGINT)\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "$1 GENERATED BY DEFAULT AS IDENTITY", I);
        sql = Regex.Replace(sql, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "text", I);
        sql = Regex.Replace(sql, @"\bNVARCHAR\b", "varchar", I);
        sql = Regex.Replace(sql, @"\bDATETIME2?\b", "timestamp", I);
        sql = Regex.Replace(sql, @"\bBIT\b", "boolean", I);
        return sql;
    }

    // OPENJSON(@json) WITH (Column TYPE '$.Key', ...) becomes a subquery over the JSON array.
    private static string TranslateOpenJson(string sql)
    {
        var open = Regex.Match(sql, @"\bOPENJSON\s*\(\s*(@\w+)\s*\)\s*WITH\s*\(", I);
        if (!open.Success) return sql;
        int start = open.Index + open.Length, end = start, depth = 1;
        for (; depth > 0; end++)
        {
            if (sql[end] == '(') depth++;
            else if (sql[end] == ')') depth--;
        }
        var columns = SplitTopLevel(sql[start..(end - 1)], ',')
            .Select(c => Regex.Match(c.Trim(), @"^(\w+)\s+(.+?)\s+'\$\.(\w+)'$", IS))
            .Select(m => $"CAST(v->>'{m.Groups[3].Value}' AS {m.Groups[2].Value}) AS {m.Groups[1].Value}");
        return sql[..open.Index]
            + $"(SELECT {string.Join(", ", columns)} FROM json_array_elements(CAST({open.Groups[1].Value} AS json)) AS v)"
            + sql[end..];
    }

    public static NpgsqlDbType DbTypeOf(string declared)
    {
        var type = declared.ToUpperInvariant();
        if (type.StartsWith("BIGINT")) return NpgsqlDbType.Bigint;
        if (type.StartsWith("INT")) return NpgsqlDbType.Integer;
        if (type.StartsWith("BIT")) return NpgsqlDbType.Boolean;
        if (type.StartsWith("DECIMAL") || type.StartsWith("NUMERIC")) return NpgsqlDbType.Numeric;
        if (type.StartsWith("DATETIME")) return NpgsqlDbType.Timestamp;
        if (type.StartsWith("DATE")) return NpgsqlDbType.Date;
        // Declared types not listed here, such as FLOAT, MONEY or UNIQUEIDENTIFIER, are bound as
        // text, whereas SQL Server keeps the declared type.
        return NpgsqlDbType.Text;
    }

    public static object? Coerce(object? value, NpgsqlDbType type)
    {
        if (value == null || value is DBNull) return null;
        var c = CultureInfo.InvariantCulture;
        return type switch
        {
            NpgsqlDbType.Integer => Convert.ToInt32(value, c),
            NpgsqlDbType.Bigint => Convert.ToInt64(value, c),
            NpgsqlDbType.Boolean => Convert.ToBoolean(value, c),
            NpgsqlDbType.Numeric => Convert.ToDecimal(value, c),
            NpgsqlDbType.Date or NpgsqlDbType.Timestamp =>
                value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(value, c),
            NpgsqlDbType.Text => Convert.ToString(value, c),
            _ => value
        };
    }
}

public sealed class Variable
{
    public Variable(object? value, NpgsqlDbType type)
    {
        Value = value;
        Type = type;
    }

    public object? Value { get; set; }
    public NpgsqlDbType Type { get; }
}

// Runs one request: a batch of statements or one RPC call, writing its reply tokens.
public sealed class Executor
{
    private readonly NpgsqlConnection _pg;
    private readonly Catalog _catalog;
    private readonly TokenWriter _tokens;
    private readonly Dictionary<string, Variable> _variables = new(StringComparer.OrdinalIgnoreCase);
    private bool _noCount;
    private bool _inProcedure;
    private long _rowCount;

    public Executor(NpgsqlConnection pg, Catalog catalog, TokenWriter tokens)
    {
        _pg = pg;
        _catalog = catalog;
        _tokens = tokens;
    }

    public void RunBatch(string sql)
    {
        try
        {
            // The first failing statement ends the whole batch, whereas SQL Server carries on
            // after many statement-level errors, such as a constraint violation.
            foreach (var statement in Catalog.SplitStatements(sql)) Run(statement);
            _tokens.Done(0xFD, 0, 0, 0);
        }
        catch (Exception ex)
        {
            _tokens.Error(ex.Message);
            _tokens.Done(0xFD, 0x02, 0, 0);
        }
    }

    public void RunRpc(string name, List<RpcParam> arguments)
    {
        _inProcedure = true;
        var outputs = new List<(ushort Ordinal, string Name, Variable Variable)>();
        try
        {
            List<string> statements;
            if (name == "sp_executesql")
            {
                // The parameter definition string in the second argument is skipped, and each
                // variable takes the type SqlClient sent with its value; SQL Server types the
                // parameters from that definition.
                statements = Catalog.SplitStatements((string)arguments[0].Value!);
                for (int i = 2; i < arguments.Count; i++)
                {
                    var variable = new Variable(arguments[i].Value, arguments[i].Type);
                    _variables[arguments[i].Name.TrimStart('@')] = variable;
                    if (arguments[i].Output) outputs.Add(((ushort)i, arguments[i].Name, variable));
                }
            }
            else
            {
                var key = Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", "", RegexOptions.IgnoreCase);
                if (!_catalog.Procedures.TryGetValue(key, out var procedure))
                {
                    throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
                }
                foreach (var declared in procedure.Params)
                {
                    int index = arguments.FindIndex(a => string.Equals(a.Name.TrimStart('@'), declared.Name, StringComparison.OrdinalIgnoreCase));
                    var type = Catalog.DbTypeOf(declared.Type);
                    object? value;
                    if (index >= 0 && !arguments[index].IsDefault) value = arguments[index].Value;
                    else if (declared.Default != null) value = DefaultValue(declared.Default);
                    else throw new InvalidOperationException(
                        $"Procedure or function '{procedure.Name}' expects parameter '@{declared.Name}', which was not supplied.");
                    var variable = new Variable(Catalog.Coerce(value, type), type);
                    _variables[declared.Name] = variable;
                    if (declared.Output && index >= 0) outputs.Add(((ushort)index, arguments[index].Name, variable));
                }
                statements = procedure.Body;
            }

            foreach (var statement in statements) Run(statement);
            // The return status is always 0, whereas SQL Server sends the value given by the
            // procedure's RETURN.
            _tokens.ReturnStatus(0);
            foreach (var output in outputs)
            {
                _tokens.ReturnValue(output.Ordinal, output.Name, ColumnTypeOf(output.Variable.Type), output.Variable.Value);
            }
            _tokens.Done(0xFE, 0, 0, 0);
        }
        catch (Exception ex)
        {
            _tokens.Error(ex.Message);
            _tokens.Done(0xFE, 0x02, 0, 0);
        }
    }

    private static object? DefaultValue(string literal) =>
        literal.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null
        : literal.StartsWith('\'') ? literal.Trim('\'')
        : decimal.Parse(literal, CultureInfo.InvariantCulture);

    private void Run(string statement)
    {
        // @@ROWCOUNT becomes the count of the last statement that reached PostgreSQL, and SET
        // statements leave it unchanged here; in SQL Server an assignment sets it to 1 and a SET
        // option sets it to 0.
        statement = Regex.Replace(statement, "@@ROWCOUNT", _rowCount.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
        var noCount = Regex.Match(statement, @"^SET\s+NOCOUNT\s+(ON|OFF)$", RegexOptions.IgnoreCase);
        if (noCount.Success)
        {
            _noCount = noCount.Groups[1].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            return;
        }
        var assignment = Regex.Match(statement, @"^SET\s+@(\w+)\s*=\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (assignment.Success)
        {
            var variable = _variables[assignment.Groups[1].Value];
            using var scalar = Command("SELECT " + assignment.Groups[2].Value);
            variable.Value = Catalog.Coerce(scalar.ExecuteScalar(), variable.Type);
            return;
        }
        if (Regex.IsMatch(statement, @"^SET\s+\w", RegexOptions.IgnoreCase)) return; // session options

        using var command = Command(statement);
        using var reader = command.ExecuteReader();
        bool isSelect = reader.FieldCount > 0;
        _rowCount = isSelect ? WriteResult(reader, statement) : reader.RecordsAffected;
        ushort status = (ushort)(0x01 | (_noCount ? 0 : 0x10));
        _tokens.Done(_inProcedure ? (byte)0xFF : (byte)0xFD, status, isSelect ? (ushort)0xC1 : (ushort)0xC3, _rowCount);
    }

    private NpgsqlCommand Command(string statement)
    {
        var command = new NpgsqlCommand(Catalog.Translate(statement), _pg);
        foreach (var name in Regex.Matches(statement, @"(?<![@\w])@(\w+)").Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (_variables.TryGetValue(name, out var variable))
            {
                command.Parameters.Add(new NpgsqlParameter(name, variable.Type) { Value = variable.Value ?? DBNull.Value });
            }
        }
        return command;
    }

    private int WriteResult(NpgsqlDataReader reader, string statement)
    {
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var values = new object?[reader.FieldCount];
            for (int i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(values);
        }
        var columns = new List<Column>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var fieldType = reader.GetFieldType(i);
            var type = fieldType == typeof(short) ? ColumnType.Int2
                : fieldType == typeof(int) ? ColumnType.Int4
                : fieldType == typeof(long) ? ColumnType.Int8
                : fieldType == typeof(bool) ? ColumnType.Bit
                : fieldType == typeof(decimal) ? ColumnType.Decimal
                : fieldType == typeof(double) || fieldType == typeof(float) ? ColumnType.Float
                : reader.GetDataTypeName(i) == "date" ? ColumnType.Date
                : fieldType == typeof(DateTime) ? ColumnType.DateTime2
                : ColumnType.NVarChar;
            int column = i;
            // The decimal scale is the largest scale among the returned values, or 0 when there
            // are no rows, and text columns go out as nvarchar(max); SQL Server reports each
            // column's declared type and scale.
            byte scale = (byte)rows.Select(r => r[column] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max();
            columns.Add(new Column(_catalog.NameOf(reader.GetName(i), statement), type, scale));
        }
        _tokens.ColumnMetadata(columns);
        foreach (var row in rows) _tokens.Row(columns, row);
        return rows.Count;
    }

    private static ColumnType ColumnTypeOf(NpgsqlDbType type) => type switch
    {
        NpgsqlDbType.Integer => ColumnType.Int4,
        NpgsqlDbType.Bigint => ColumnType.Int8,
        NpgsqlDbType.Boolean => ColumnType.Bit,
        NpgsqlDbType.Numeric => ColumnType.Decimal,
        NpgsqlDbType.Date => ColumnType.Date,
        NpgsqlDbType.Timestamp => ColumnType.DateTime2,
        _ => ColumnType.NVarChar
    };
}
