// Stand-in for SQL Server: one client connection and the statements it runs. The statements that
// DataBaseHelper and DbHelperSQL send are served here; any other statement goes to SQLite in the
// connection's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection by splitting each batch or RPC into statements. Each statement
    /// either matches a T-SQL form handled here, such as USE, database create, drop, backup or
    /// restore, CREATE PROCEDURE, variable assignment or RETURN, or is rewritten and run in SQLite.
    /// Outside a transaction, each statement gets its own SQLite connection. A failure becomes an
    /// error token followed by a done token marked as an error.
    /// </summary>
    public class Session : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[(?:[^\]]|\]\])*\]|[\w@]+)";
        private const string Text = @"N?'((?:[^']|'')*)'";
        private const string Value = @"(@\w+|N?'(?:[^']|'')*')";

        private readonly Catalog _catalog;
        private string _loginDatabase;
        private SQLiteConnection _transaction;
        private long _descriptor;
        private object _identity;
        private bool _formatOnly;

        public Session(Catalog catalog)
        {
            _catalog = catalog;
        }

        public string Database;

        public void Login(string database)
        {
            try
            {
                _catalog.Open(database).Dispose();
            }
            catch (StandInException)
            {
                throw new StandInException(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            }
            _loginDatabase = Database = database;
        }

        /// <summary>
        /// A pooled connection's reset: back on its login database, with no transaction.
        /// </summary>
        public void Reset()
        {
            Database = _loginDatabase;
            _formatOnly = false;
            EndTransaction("rollback");
        }

        public void Dispose()
        {
            EndTransaction("rollback");
        }

        public void TransactionRequest(int type, TokenWriter w)
        {
            Guard(w, 0xFD, delegate
            {
                byte[] none = new byte[0];
                switch (type)
                {
                    case 5:
                        _transaction = _catalog.Open(Database);
                        Catalog.Execute(_transaction, "begin");
                        _descriptor++;
                        w.EnvChange(8, BitConverter.GetBytes(_descriptor), none);
                        break;
                    case 7:
                        EndTransaction("commit");
                        w.EnvChange(9, none, BitConverter.GetBytes(_descriptor));
                        break;
                    case 8:
                        EndTransaction("rollback");
                        w.EnvChange(10, none, BitConverter.GetBytes(_descriptor));
                        break;
                    default:
                        // Only begin, commit and rollback requests are served; any other
                        // transaction manager request that SQL Server accepts, such as saving a
                        // savepoint, ends here in an error with number 0.
                        throw new StandInException(0, "transaction request " + type + " is not served");
                }
                w.Done(0xFD, 0, 0, 0);
            });
        }

        public void ExecuteBatch(string sql, TokenWriter w)
        {
            Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Guard(w, 0xFD, delegate
            {
                Execute(sql, variables, w, 0xFD);
                w.Done(0xFD, 0, 0, 0);
            });
        }

        /// <summary>
        /// sp_executesql, sp_attach_db, sp_detach_db or a procedure made by CREATE PROCEDURE; output
        /// parameters go back as return values.
        /// </summary>
        public void ExecuteRpc(string procedure, List<Parameter> parameters, TokenWriter w)
        {
            Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter parameter in parameters)
            {
                variables[parameter.Name] = Normalize(parameter.Value);
            }
            string name = ProcedureName(procedure);
            Guard(w, 0xFE, delegate
            {
                int? status = null;
                switch (name.ToLowerInvariant())
                {
                    case "sp_executesql":
                        Execute((string)parameters[0].Value, variables, w, 0xFF);
                        break;
                    case "sp_attach_db":
                        _catalog.Attach(Argument(variables, "@dbname"), Argument(variables, "@filename1"), Argument(variables, "@filename2"));
                        break;
                    case "sp_detach_db":
                        _catalog.Detach(Argument(variables, "@dbname"));
                        break;
                    default:
                        status = RunProcedure(name, variables, w);
                        break;
                }
                w.ReturnStatus(status ?? 0);
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (parameters[i].Output)
                    {
                        object value = variables[parameters[i].Name];
                        ColumnType type = ReturnType(parameters[i], value);
                        w.ReturnValue(i, parameters[i].Name, type, Convert(type, value));
                    }
                }
                w.Done(0xFE, 0, 0, 0);
            });
        }

        private void Guard(TokenWriter w, byte done, Action action)
        {
            try
            {
                action();
                return;
            }
            catch (StandInException e)
            {
                w.Error(e.Number, e.Message);
            }
            catch (SQLiteException e)
            {
                // Every SQLite failure goes back as error number 50000 with SQLite's own message,
                // where SQL Server would send its own error number and text.
                w.Error(50000, e.Message);
            }
            w.Done(done, 0x02, 0, 0);
        }

        private void EndTransaction(string sql)
        {
            if (_transaction != null)
            {
                try
                {
                    Catalog.Execute(_transaction, sql);
                }
                finally
                {
                    _transaction.Dispose();
                    _transaction = null;
                }
            }
        }

        private SQLiteConnection Connection()
        {
            return _transaction ?? _catalog.Open(Database);
        }

        private void Release(SQLiteConnection connection)
        {
            if (connection != _transaction)
            {
                connection.Dispose();
            }
        }

        private int RunProcedure(string name, Dictionary<string, object> variables, TokenWriter w)
        {
            List<object[]> rows;
            SQLiteConnection connection = Connection();
            try
            {
                rows = Catalog.Rows(connection, "select parameters, body from standin_procedures where name = @name", "@name", name);
            }
            catch (SQLiteException)
            {
                rows = new List<object[]>();
            }
            finally
            {
                Release(connection);
            }
            if (rows.Count == 0)
            {
                throw new StandInException(2812, "Could not find stored procedure '" + name + "'.");
            }
            foreach (Match declared in Regex.Matches((string)rows[0][0], @"@\w+"))
            {
                if (!variables.ContainsKey(declared.Value))
                {
                    // A declared parameter that is not passed is set to null. Any default written
                    // in the declaration is not applied, whereas SQL Server would use that
                    // default, or raise an error if the parameter has none.
                    variables[declared.Value] = null;
                }
            }
            return Execute((string)rows[0][1], variables, w, 0xFF) ?? 0;
        }

        /// <summary>
        /// Runs the statements of a batch; the status of a RETURN, or null.
        /// </summary>
        private int? Execute(string sql, Dictionary<string, object> variables, TokenWriter w, byte done)
        {
            foreach (string statement in Split(sql))
            {
                int? status = Statement(statement, variables, w, done);
                if (status.HasValue)
                {
                    return status;
                }
            }
            return null;
        }

        private int? Statement(string sql, Dictionary<string, object> variables, TokenWriter w, byte done)
        {
            Match m;
            if ((m = Match(sql, @"^set\s+fmtonly\s+(on|off)$")).Success)
            {
                _formatOnly = m.Groups[1].Value.ToLowerInvariant() == "on";
            }
            else if (_formatOnly)
            {
                Query(sql, variables, w, done);
                return null;
            }
            else if ((m = Match(sql, @"^use\s+" + Name + "$")).Success)
            {
                string database = Unquote(m.Groups[1].Value);
                _catalog.Open(database).Dispose();
                w.EnvChange(1, database, Database);
                Database = database;
            }
            else if ((m = Match(sql, @"^create\s+database\s+" + Name + "(.*)$")).Success)
            {
                List<string> files = Texts(m.Groups[2].Value, @"filename\s*=\s*" + Text);
                if (Match(m.Groups[2].Value, @"\bfor\s+attach$").Success)
                {
                    _catalog.Attach(Unquote(m.Groups[1].Value), files[0], files[1]);
                }
                else
                {
                    _catalog.Create(Unquote(m.Groups[1].Value), files.Count > 0 ? files[0] : null, files.Count > 1 ? files[1] : null);
                }
            }
            else if ((m = Match(sql, @"^drop\s+database\s+" + Name + "$")).Success)
            {
                _catalog.Drop(Unquote(m.Groups[1].Value));
            }
            else if ((m = Match(sql, @"^backup\s+database\s+" + Value + @"\s+to\s+disk\s*=\s*" + Value + "$")).Success)
            {
                _catalog.Backup(Argument(variables, m.Groups[1].Value), Argument(variables, m.Groups[2].Value));
            }
            else if ((m = Match(sql, @"^restore\s+filelistonly\s+from\s+disk\s*=\s*" + Value + "$")).Success)
            {
                Result(new[] { "LogicalName", "PhysicalName", "Type" }, null, _catalog.FileList(Argument(variables, m.Groups[1].Value)), w, done);
                return null;
            }
            else if ((m = Match(sql, @"^restore\s+database\s+" + Value + @"\s+from\s+disk\s*=\s*" + Value + "(.*)$")).Success)
            {
                List<string> moves = Texts(m.Groups[3].Value, @"\bto\s+" + Text);
                _catalog.Restore(Argument(variables, m.Groups[1].Value), Argument(variables, m.Groups[2].Value), moves[0], moves[1]);
            }
            else if ((m = Match(sql, @"^dbcc\s+shrinkdatabase\s*\(\s*" + Name + @"\s*(,\s*\d+\s*)?\)$")).Success)
            {
                _catalog.Shrink(Unquote(m.Groups[1].Value));
            }
            else if ((m = Match(sql, @"^dbcc\s+checkprimaryfile\s*\(\s*" + Text + @"\s*,\s*\d+\s*\)$")).Success)
            {
                object[] row = { "Database name", _catalog.NameInFile(m.Groups[1].Value.Replace("''", "'")) };
                Result(new[] { "property", "value" }, null, new List<object[]> { row }, w, done);
                return null;
            }
            else if ((m = Match(sql, @"^exec(?:ute)?\s+sp_dboption\s+" + Text + @"\s*,\s*" + Text + @"\s*,\s*" + Text + "$")).Success)
            {
                _catalog.SetOption(m.Groups[1].Value.Replace("''", "'"), m.Groups[2].Value, m.Groups[3].Value);
            }
            else if (Match(sql, @"^exec(?:ute)?\s+(?:master\.\.)?sp_msgetversion$").Success)
            {
                Result(new[] { "version" }, null, new List<object[]> { new object[] { _catalog.Version } }, w, done);
                return null;
            }
            else if ((m = Match(sql, @"^create\s+proc(?:edure)?\s+([\w\.\[\]]+)\s*(.*?)\s+as\s+(.*)$")).Success)
            {
                SQLiteConnection connection = Connection();
                try
                {
                    Catalog.Execute(connection, "create table if not exists standin_procedures (name text primary key collate nocase, parameters text, body text);" +
                        "insert or replace into standin_procedures values (@name, @parameters, @body)",
                        "@name", ProcedureName(m.Groups[1].Value), "@parameters", m.Groups[2].Value, "@body", m.Groups[3].Value);
                }
                finally
                {
                    Release(connection);
                }
            }
            else if ((m = Match(sql, @"^(?:set|select)\s+(@\w+)\s*=\s*(.*)$")).Success)
            {
                variables[m.Groups[1].Value] = Evaluate(m.Groups[2].Value, variables);
            }
            else if (Match(sql, @"^set\s").Success)
            {
                // Other session options are not kept.
            }
            else if ((m = Match(sql, @"^return\b\s*(.*)$")).Success)
            {
                return m.Groups[1].Value == "" ? 0 : System.Convert.ToInt32(Evaluate(m.Groups[1].Value, variables));
            }
            else
            {
                Query(sql, variables, w, done);
                return null;
            }
            w.Done(done, 0x01, 0, 0);
            return null;
        }

        /// <summary>
        /// Runs a statement in SQLite; a result set goes back typed from its values.
        /// </summary>
        private void Query(string statement, Dictionary<string, object> variables, TokenWriter w, byte done)
        {
            string sql = Rewrite(statement);
            SQLiteConnection connection = Connection();
            try
            {
                using (SQLiteCommand command = Command(sql, connection, variables))
                using (SQLiteDataReader reader = command.ExecuteReader(_formatOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                {
                    if (reader.FieldCount > 0)
                    {
                        string[] names = new string[reader.FieldCount];
                        string[] declared = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                            declared[i] = reader.GetDataTypeName(i);
                        }
                        List<object[]> rows = new List<object[]>();
                        while (!_formatOnly && reader.Read())
                        {
                            object[] row = new object[names.Length];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = Read(reader, i);
                            }
                            rows.Add(row);
                        }
                        Result(names, declared, rows, w, done);
                        return;
                    }
                    bool changes = !_formatOnly && Match(sql, @"^(insert|update|delete)\b").Success;
                    int count = reader.RecordsAffected;
                    reader.Close();
                    if (changes && count > 0)
                    {
                        KeepIdentity(connection, sql);
                    }
                    w.Done(done, changes ? 0x11 : 0x01, 0, changes ? count : 0);
                }
            }
            finally
            {
                Release(connection);
            }
        }

        /// <summary>
        /// T-SQL that SQLite does not know, in the forms DbHelperSQL sends it.
        /// </summary>
        private string Rewrite(string sql)
        {
            // Both functions give the same session value, the one KeepIdentity stored after the
            // last insert. SQL Server keeps them apart: SCOPE_IDENTITY is limited to the current
            // scope, and @@IDENTITY also sees inserts made by triggers.
            sql = Regex.Replace(sql, @"@@identity|scope_identity\s*\(\s*\)", _identity == null ? "null" : _identity.ToString(), Options);
            // The seed and increment are dropped, so SQLite numbers new rows upward by one from
            // its own sequence, where SQL Server starts at the seed and steps by the increment.
            sql = Regex.Replace(sql, @"\b(?:big)?int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key", "integer primary key autoincrement", Options);
            Match m = Match(sql, @"^select\s+count\(\s*1\s*\)\s+from\s+syscolumns\s+where\s+\[id\]\s*=\s*object_id\((@\w+)\)\s+and\s+\[name\]\s*=\s*(@\w+)$");
            if (m.Success)
            {
                return "select count(1) from pragma_table_info(" + m.Groups[1].Value + ") where name = " + m.Groups[2].Value + " collate nocase";
            }
            m = Match(sql, @"^select\s+count\(\*\)\s+from\s+sysobjects\s+where\s+id\s*=\s*object_id\(N'\['\s*\+\s*(@\w+)\s*\+\s*N'\]'\)\s+and\s+OBJECTPROPERTY\(id,\s*N'IsUserTable'\)\s*=\s*1$");
            if (m.Success)
            {
                return "select count(*) from sqlite_master where type = 'table' and name = " + m.Groups[1].Value + " collate nocase";
            }
            return sql;
        }

        /// <summary>
        /// After an insert into a table with an identity column, its new value is @@IDENTITY.
        /// </summary>
        private void KeepIdentity(SQLiteConnection connection, string sql)
        {
            Match m = Match(sql, @"^insert\s+into\s+\[?(\w+)");
            try
            {
                List<object[]> rows = Catalog.Rows(connection, "select last_insert_rowid() from sqlite_sequence where name = @table collate nocase", "@table", m.Groups[1].Value);
                if (rows.Count > 0)
                {
                    _identity = rows[0][0];
                }
            }
            catch (SQLiteException)
            {
                // No table has an identity column yet.
            }
        }

        private object Evaluate(string expression, Dictionary<string, object> variables)
        {
            SQLiteConnection connection = Connection();
            try
            {
                using (SQLiteCommand command = Command("select " + Rewrite(expression), connection, variables))
                {
                    return Normalize(command.ExecuteScalar());
                }
            }
            finally
            {
                Release(connection);
            }
        }

        private static SQLiteCommand Command(string sql, SQLiteConnection connection, Dictionary<string, object> variables)
        {
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            foreach (Match m in Regex.Matches(Regex.Replace(sql, "'(?:[^']|'')*'", "''"), @"(?<!@)@\w+"))
            {
                object value;
                if (!variables.TryGetValue(m.Value, out value))
                {
                    throw new StandInException(137, "Must declare the scalar variable \"" + m.Value + "\".");
                }
                if (!command.Parameters.Contains(m.Value))
                {
                    command.Parameters.AddWithValue(m.Value, value ?? DBNull.Value);
                }
            }
            return command;
        }

        private static void Result(string[] names, string[] declared, List<object[]> rows, TokenWriter w, byte done)
        {
            // Column types come from the values read, not from the types the table was created
            // with. Integers and bits go back as 8-byte integers, decimal and money as floats, and
            // dates as text. A column whose values differ in kind goes back as text.
            ColumnType[] types = new ColumnType[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                ColumnType? type = null;
                foreach (object[] row in rows)
                {
                    if (row[i] != null)
                    {
                        ColumnType own = TypeOf(row[i]);
                        type = type == null || type.Value.Type == own.Type ? Wider(type, own) : new ColumnType(0xE7, 0xFFFF);
                    }
                }
                types[i] = type ?? TypeOfDeclared(declared == null ? "" : declared[i]);
                foreach (object[] row in rows)
                {
                    row[i] = Convert(types[i], row[i]);
                }
            }
            w.ColumnMetadata(names, types);
            foreach (object[] row in rows)
            {
                w.Row(row, types);
            }
            w.Done(done, 0x11, 0xC1, rows.Count);
        }

        private static object Read(SQLiteDataReader reader, int i)
        {
            switch (reader.GetFieldAffinity(i))
            {
                case TypeAffinity.Int64:
                    return reader.GetInt64(i);
                case TypeAffinity.Double:
                    return reader.GetDouble(i);
                case TypeAffinity.Text:
                    return reader.GetString(i);
                case TypeAffinity.Blob:
                    return reader.GetValue(i);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Values as SQLite keeps them: integer, real, text or blob.
        /// </summary>
        private static object Normalize(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is byte || value is short || value is int || value is long)
            {
                return System.Convert.ToInt64(value);
            }
            if (value is float || value is double || value is decimal)
            {
                // A decimal becomes a double, so digits beyond double precision are lost, unlike
                // SQL Server's exact decimal.
                return System.Convert.ToDouble(value);
            }
            if (value is DateTime)
            {
                // A DateTime parameter is stored as text, so a date read back later reaches the
                // client as a string rather than a datetime.
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return value is byte[] ? value : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static ColumnType TypeOf(object value)
        {
            if (value is long)
            {
                return new ColumnType(0x26, 8);
            }
            if (value is double)
            {
                return new ColumnType(0x6D, 8);
            }
            if (value is byte[])
            {
                return new ColumnType(0xA5, ((byte[])value).Length > 8000 ? 0xFFFF : 8000);
            }
            return new ColumnType(0xE7, ((string)value).Length > 4000 ? 0xFFFF : 8000);
        }

        private static ColumnType Wider(ColumnType? type, ColumnType own)
        {
            return type == null || own.Length > type.Value.Length ? own : type.Value;
        }

        private static ColumnType TypeOfDeclared(string declared)
        {
            string name = declared.ToUpperInvariant();
            if (name.Contains("INT") || name == "BIT")
            {
                return new ColumnType(0x26, 8);
            }
            if (name.Contains("REAL") || name.Contains("FLOA") || name.Contains("DOUB") || name.Contains("DEC") || name.Contains("NUM") || name.Contains("MONEY"))
            {
                return new ColumnType(0x6D, 8);
            }
            if (name.Contains("BLOB") || name.Contains("BINARY") || name.Contains("IMAGE"))
            {
                return new ColumnType(0xA5, 8000);
            }
            return new ColumnType(0xE7, 8000);
        }

        /// <summary>
        /// An integer parameter goes back as the integer it came as; any other as its value's type.
        /// </summary>
        private static ColumnType ReturnType(Parameter parameter, object value)
        {
            switch (parameter.Type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    return new ColumnType(0x26, parameter.Length);
                default:
                    return value == null ? new ColumnType(0xE7, 8000) : TypeOf(value);
            }
        }

        private static object Convert(ColumnType type, object value)
        {
            if (value == null || type.Type != 0xE7 || value is string)
            {
                return value;
            }
            return value is byte[] ? BitConverter.ToString((byte[])value) : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            if (Match(sql.Trim(), @"^create\s+proc").Success)
            {
                statements.Add(sql.Trim());
                return statements;
            }
            // Statements are split only at semicolons, plus before a trailing SET FMTONLY OFF. SQL
            // Server also accepts statements separated by whitespace alone; here such statements
            // stay joined as one.
            sql = Regex.Replace(sql, @"\s(set\s+fmtonly\s+off\s*;?\s*)$", ";$1", Options);
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            foreach (char ch in sql + ";")
            {
                if (quote != '\0')
                {
                    quote = ch == quote ? '\0' : quote;
                }
                else if (ch == '\'' || ch == '"')
                {
                    quote = ch;
                }
                else if (ch == '[')
                {
                    quote = ']';
                }
                else if (ch == ';')
                {
                    if (current.ToString().Trim() != "")
                    {
                        statements.Add(current.ToString().Trim());
                    }
                    current.Clear();
                    continue;
                }
                current.Append(ch);
            }
            return statements;
        }

        private static Match Match(string sql, string pattern)
        {
            return Regex.Match(sql, pattern, Options);
        }

        private static List<string> Texts(string sql, string pattern)
        {
            List<string> texts = new List<string>();
            foreach (Match m in Regex.Matches(sql, pattern, Options))
            {
                texts.Add(m.Groups[1].Value.Replace("''", "'"));
            }
            return texts;
        }

        private static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        /// <summary>
        /// A variable's value, or the text of a literal.
        /// </summary>
        private static string Argument(Dictionary<string, object> variables, string valueOrText)
        {
            if (!valueOrText.StartsWith("@"))
            {
                return Texts(valueOrText, Text)[0];
            }
            object value;
            if (!variables.TryGetValue(valueOrText, out value))
            {
                throw new StandInException(137, "Must declare the scalar variable \"" + valueOrText + "\".");
            }
            return (string)value;
        }

        private static string ProcedureName(string procedure)
        {
            string name = procedure.Replace("[", "").Replace("]", "");
            // Schema and owner prefixes are dropped, so procedures with the same name in different
            // schemas share one entry in standin_procedures.
            return name.Substring(name.LastIndexOf('.') + 1);
        }
    }
}
