// Stand-in for SQL Server (the ERP's database): a DbProviderFactory that hands on to SQLite through
// Mono.Data.Sqlite. Its only work of its own is to rewrite each command's T-SQL into SQLite.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace norrirel.stubs
{
    public sealed class SqlServerNaSqlite : DbProviderFactory
    {
        public static readonly SqlServerNaSqlite Instance = new SqlServerNaSqlite();

        public override DbConnection CreateConnection() { return new SqliteConnection(); }

        public override DbCommand CreateCommand() { return new Polecenie(); }

        public override DbParameter CreateParameter() { return new SqliteParameter(); }

        /// <summary>
        /// T-SQL na SQLite, poza literałami w apostrofach: + na ||, isnull( na ifnull(,
        /// select [distinct] top N na limit N, update A set … from T as A (lub from A) where na update T as A set … where.
        /// </summary>
        public static string Przepisz(string sql)
        {
            List<string> literaly = new List<string>();
            string tekst = Regex.Replace(sql, "'[^']*'", m => { literaly.Add(m.Value); return "\u0001" + (literaly.Count - 1) + "\u0001"; });
            // Unlike SQL Server, where + between numbers adds them, this rewrite turns every +
            // outside a literal into SQLite concatenation, so numeric addition is not reproduced.
            tekst = tekst.Replace("+", "||");
            tekst = Regex.Replace(tekst, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            tekst = Regex.Replace(tekst, @"^\s*update\s+(\S+)\s+set\s+(.*?)\s+from\s+(?:\1|(\S+)\s+as\s+\1)\s+where\b",
                m => "update " + (m.Groups[3].Success ? m.Groups[3].Value + " as " : "") + m.Groups[1].Value
                     + " set " + m.Groups[2].Value + " where", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match top;
            while ((top = Regex.Match(tekst, @"\bselect(\s+distinct)?\s+top\s+(\d+)\s", RegexOptions.IgnoreCase)).Success)
            {
                int koniec = top.Index + top.Length, glebokosc = 0;
                while (koniec < tekst.Length && (tekst[koniec] != ')' || glebokosc > 0))
                {
                    glebokosc += tekst[koniec] == '(' ? 1 : tekst[koniec] == ')' ? -1 : 0;
                    koniec++;
                }
                tekst = tekst.Substring(0, top.Index) + "select" + top.Groups[1].Value + " "
                      + tekst.Substring(top.Index + top.Length, koniec - top.Index - top.Length)
                      + " limit " + top.Groups[2].Value + tekst.Substring(koniec);
            }
            return Regex.Replace(tekst, "\u0001(\\d+)\u0001", m => literaly[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>Polecenie SQLite (klasy Mono.Data.Sqlite są zapieczętowane), którego tekst jest przepisany.</summary>
        private sealed class Polecenie : DbCommand
        {
            private readonly SqliteCommand polecenie = new SqliteCommand();
            private string tekst;

            public override string CommandText
            {
                get { return tekst; }
                // The getter returns the text as given, but the command runs the Przepisz rewrite.
                // Unlike SqlCommand, which sends T-SQL unchanged, only the constructs Przepisz
                // handles behave as on SQL Server.
                set { tekst = value; polecenie.CommandText = Przepisz(value); }
            }

            public override int CommandTimeout { get { return polecenie.CommandTimeout; } set { polecenie.CommandTimeout = value; } }
            public override CommandType CommandType { get { return polecenie.CommandType; } set { polecenie.CommandType = value; } }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get { return polecenie.UpdatedRowSource; } set { polecenie.UpdatedRowSource = value; } }
            protected override DbConnection DbConnection { get { return polecenie.Connection; } set { polecenie.Connection = (SqliteConnection)value; } }
            protected override DbParameterCollection DbParameterCollection { get { return polecenie.Parameters; } }
            protected override DbTransaction DbTransaction { get { return polecenie.Transaction; } set { polecenie.Transaction = (SqliteTransaction)value; } }

            public override void Cancel() { polecenie.Cancel(); }
            public override void Prepare() { polecenie.Prepare(); }
            public override int ExecuteNonQuery() { return polecenie.ExecuteNonQuery(); }
            public override object ExecuteScalar() { return polecenie.ExecuteScalar(); }
            protected override DbParameter CreateDbParameter() { return polecenie.CreateParameter(); }
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return polecenie.ExecuteReader(behavior); }
            protected override void Dispose(bool disposing) { if (disposing) polecenie.Dispose(); base.Dispose(disposing); }
        }
    }
}
