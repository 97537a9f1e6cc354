/*
 * Reads settings from the application config, checks a device token against the Urzadzenia table,
 * writes log lines through Trace and runs SQL against the database of the "emag" connection
 * string. Every query goes through Wykonaj, which opens a fresh connection for each call and
 * builds the command and its parameters. Odczytaj and Zmien reduce that to a scalar as text or to
 * a count of changed rows. Apart from IsTokenOkIU, the public query methods use user, token and
 * device only for the error log, if at all. Several of them catch exceptions and turn them into a
 * return value; IsTokenOkIU, SQL_Select_ciag_PZ_pusta and PobierzNazwyKolumnBezWybranych let them
 * through.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

namespace norrirel
{
    /// <summary>
    /// Ustawienia z web.config, sprawdzenie tokenu urządzenia, log oraz zapytania do bazy ERP.
    /// Połączenia, polecenia i parametry tworzy fabryka nazwana w providerName łańcucha "emag".
    /// </summary>
    public static class pb1
    {
        /// <summary>
        /// Each of these three reads appSettings again on every call, with no caching; a key
        /// missing from the config gives null.
        /// </summary>
        public static string NIP { get { return ConfigurationManager.AppSettings["NIP"]; } }

        public static string Pskr() { return ConfigurationManager.AppSettings["Pskr"]; }

        public static string Spartie() { return ConfigurationManager.AppSettings["Spartie"]; }

        /// <summary>
        /// Otwiera połączenie, przygotowuje polecenie z parametrami (pary nazwa, wartość) i oddaje
        /// je do pracy; połączenie zamyka po niej.
        /// </summary>
        internal static T Wykonaj<T>(string sql, Func<DbCommand, T> praca, params string[] parametry)
        {
            // A missing "emag" entry makes this null, so the next line fails with
            // NullReferenceException; the factory is looked up again on every call.
            ConnectionStringSettings ustawienia = ConfigurationManager.ConnectionStrings["emag"];
            DbProviderFactory fabryka = DbProviderFactories.GetFactory(ustawienia.ProviderName);
            // Both usings dispose the command and the connection even when praca throws, so the
            // exception reaches the caller with the connection already closed.
            using (DbConnection polaczenie = fabryka.CreateConnection())
            using (DbCommand polecenie = fabryka.CreateCommand())
            {
                polaczenie.ConnectionString = ustawienia.ConnectionString;
                polecenie.Connection = polaczenie;
                polecenie.CommandText = sql;
                // Parameters come as name, value pairs. An odd count drops the last name: with 5
                // items, i takes 0 and 2, and index 4 is never read. Every value is passed as a
                // string.
                for (int i = 0; i + 1 < parametry.Length; i += 2)
                {
                    DbParameter parametr = fabryka.CreateParameter();
                    parametr.ParameterName = parametry[i];
                    parametr.Value = parametry[i + 1];
                    polecenie.Parameters.Add(parametr);
                }
                // The connection opens only after the parameters are built. praca must finish
                // reading before it returns: a DbDataReader handed out of it would belong to a
                // connection that is already disposed.
                polaczenie.Open();
                return praca(polecenie);
            }
        }

        /// <summary>Pierwsza kolumna pierwszego wiersza jako tekst, "" gdy brak wiersza.</summary>
        internal static string Odczytaj(string sql, params string[] parametry)
        {
            // Convert.ToString gives "" both for null (no row) and for DBNull (a NULL column), so
            // callers cannot tell the two apart. A count of 0 comes back as "0".
            return Wykonaj(sql, polecenie => Convert.ToString(polecenie.ExecuteScalar()), parametry);
        }

        /// <summary>Liczba zmienionych wierszy.</summary>
        internal static int Zmien(string sql, params string[] parametry)
        {
            return Wykonaj(sql, polecenie => polecenie.ExecuteNonQuery(), parametry);
        }

        public static bool IsTokenOkIU(string user, string g, string idurzadzenia, string funkcja = "")
        {
            // The count comes back as text and only the exact "0" rejects the token. A database
            // error is not caught here and propagates to the caller.
            string ile = Odczytaj("select count(*) from Urzadzenia where idurzadzenia=@idurzadzenia and uzytkownik=@user and token=@g"
                , "@idurzadzenia", idurzadzenia, "@user", user, "@g", g);
            if (ile.Equals("0"))
            {
                // The caller's function name goes into the log, so funkcja "Drukuj" logs "BŁĄD
                // Błędny token:Drukuj"; with the default "" only the prefix is logged.
                dologuBłądIU(user, g, idurzadzenia, "Błędny token:" + funkcja);
                return false;
            }
            return true;
        }

        public static void dologuIU(string user, string g, string idurzadzenia, string tekst)
        {
            // The token g is accepted but not written. A line holds local time, user, device and
            // text, joined by spaces, and goes to whatever Trace listeners are configured.
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + user + " " + idurzadzenia + " " + tekst);
        }

        public static void dologuBłądIU(string user, string g, string idurzadzenia, string tekst)
        {
            dologuIU(user, g, idurzadzenia, "BŁĄD " + tekst);
        }

        /// <summary>
        /// Wskazane pola każdego wiersza: pola łączone "~", wiersze "#", NULL jako "". Błąd SQL
        /// przechodzi do wywołującego. Parametry jak w Wykonaj.
        /// </summary>
        public static string SQL_Select_ciag_PZ_pusta(string user, string g, string idurzadzenia, string sql, string[] pola, params string[] parametry)
        {
            // Two rows with fields id and nazwa give "1~a#2~b", and no rows give "". A field name
            // the reader does not know throws, and that exception is not caught here.
            return Wykonaj(sql, polecenie =>
            {
                List<string> wiersze = new List<string>();
                using (DbDataReader czytnik = polecenie.ExecuteReader())
                {
                    while (czytnik.Read())
                    {
                        wiersze.Add(string.Join("~", pola.Select(pole => Convert.ToString(czytnik[pole]))));
                    }
                }
                return string.Join("#", wiersze);
            }, parametry);
        }

        /// <summary>Jak SQL_Select_ciag_PZ_pusta, ale przy błędzie SQL zwraca jego treść.</summary>
        public static string SQL_Select_ciag_PZ(string user, string g, string idurzadzenia, string sql, string[] pola)
        {
            try
            {
                // No parameters are passed on, so sql must already be complete text. On failure
                // the caller gets ex.Message in place of data and can tell it apart only by its
                // content.
                return SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                dologuBłądIU(user, g, idurzadzenia, "Błąd:SQL_Select_ciag_PZ:" + sql + ":" + ex.ToString());
                return ex.Message;
            }
        }

        /// <summary>Wskazane pola pierwszego wiersza; pusta tablica, gdy brak wiersza lub błąd.</summary>
        public static string[] SQL_Select(string user, string g, string idurzadzenia, string sql, string[] pola)
        {
            try
            {
                return Wykonaj(sql, polecenie =>
                {
                    using (DbDataReader czytnik = polecenie.ExecuteReader())
                    {
                        // Only the first row is read and any further rows are ignored; an unknown
                        // field name lands in the catch and also gives an empty array.
                        return czytnik.Read() ? pola.Select(pole => Convert.ToString(czytnik[pole])).ToArray() : new string[0];
                    }
                });
            }
            catch (Exception ex)
            {
                dologuBłądIU(user, g, idurzadzenia, "Błąd:SQL_Select:" + sql + ":" + ex.ToString());
                return new string[0];
            }
        }

        /// <summary>"OK" gdy zmieniono wiersze, "Brak" gdy żaden nie pasował, "Błąd" przy błędzie.</summary>
        public static string Sql_Update(string user, string g, string idurzadzenia, string sql, string pole)
        {
            try
            {
                // Runs without parameters; pole appears only in the error log.
                return Zmien(sql) > 0 ? "OK" : "Brak";
            }
            catch (Exception ex)
            {
                dologuBłądIU(user, g, idurzadzenia, "Błąd:Sql_Update:" + pole + ":" + sql + ":" + ex.ToString());
                return "Błąd";
            }
        }

        public static string WykonajIIN(string user, string g, string idurzadzenia, string sql)
        {
            // The three wrappers differ only in the function name that WykonajZmiane writes to the
            // log.
            return WykonajZmiane(user, g, idurzadzenia, sql, "WykonajIIN");
        }

        public static string WykonajUPD(string user, string g, string idurzadzenia, string sql)
        {
            return WykonajZmiane(user, g, idurzadzenia, sql, "WykonajUPD");
        }

        public static string WykonajDEL(string user, string g, string idurzadzenia, string sql)
        {
            return WykonajZmiane(user, g, idurzadzenia, sql, "WykonajDEL");
        }

        /// <summary>"wykonano: N" gdy zmieniono N wierszy, "Brak" gdy żadnego, treść błędu przy błędzie.</summary>
        private static string WykonajZmiane(string user, string g, string idurzadzenia, string sql, string funkcja)
        {
            try
            {
                int ile = Zmien(sql);
                // Three changed rows give "wykonano: 3".
                return ile > 0 ? "wykonano: " + ile : "Brak";
            }
            catch (Exception ex)
            {
                dologuBłądIU(user, g, idurzadzenia, "Błąd:" + funkcja + ":" + sql + ":" + ex.ToString());
                return ex.Message;
            }
        }

        /// <summary>
        /// Kolumny tabeli jako "[a],[b]" bez tych z listy wybrane (rozdzielanej "#" i ","), bez
        /// względu na wielkość liter.
        /// </summary>
        public static string PobierzNazwyKolumnBezWybranych(string tabela, string wybrane)
        {
            // Both separators split the list, so "#ID,kod" gives "", "ID" and "kod"; the empty
            // entry matches no column. For a table with columns id, nazwa and kod this returns
            // "[nazwa]".
            string[] pominiete = wybrane.Split('#', ',');
            // "where 1=0" returns no rows, but the reader still carries the column names. The
            // table name is bracket-quoted, with each ] doubled.
            return Wykonaj("select * from [" + tabela.Replace("]", "]]") + "] where 1=0", polecenie =>
            {
                using (DbDataReader czytnik = polecenie.ExecuteReader())
                {
                    return string.Join(",", Enumerable.Range(0, czytnik.FieldCount)
                        .Select(i => czytnik.GetName(i))
                        .Where(kolumna => !pominiete.Contains(kolumna, StringComparer.OrdinalIgnoreCase))
                        .Select(kolumna => "[" + kolumna.Replace("]", "]]") + "]"));
                }
            });
        }
    }
}
