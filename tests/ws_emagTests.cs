/*
 * Tests ws_emag against a fresh database built in a new temporary folder for each test: the
 * constructor points the AppDomain's DataDirectory at that folder, runs the schema from emag.sql
 * and seeds it, and Dispose deletes the folder. DataDirectory is a single value for the whole
 * AppDomain, and the missing-database test shows the connection depends on it, which is why the
 * assembly attribute turns off parallel runs. The helper Sql reads and writes the tables directly
 * to set up cases and to check what the service methods changed. Expected strings use the
 * service's own ~ and # separators.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norrirel.Tests
{
    /// <summary>
    /// Każdy test na świeżej bazie z stubs/emag.sql: magazyn MAG1 z trzema miejscami, towar MAKA z
    /// partiami P1, P2 (ze stanem) i P3 (bez stanu), dokument PZ z jedną pozycją, zalogowane urządzenia.
    /// </summary>
    public class ws_emagTests : IDisposable
    {
        private readonly ws_emag ws = new ws_emag();
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own folder name
        /// from a new Guid.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "emag-" + Guid.NewGuid().ToString("N"));

        public ws_emagTests()
        {
            Directory.CreateDirectory(folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", folder);
            // emag.sql is read from the test output directory, and the seed data follows the
            // schema in the same database. The inserts list no columns, so they depend on the
            // column order in emag.sql.
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emag.sql")));
            // The rest of the class relies on these rows: MAG1 holds 10 on its first place and 4
            // on its second, PROD holds 6 of lot 1, P3 has no stock, and jan's user row adds the
            // menu entry "DODATEK".
            Sql(@"insert into S_magazyny values (1,'MAG1',1,0,0,1),(2,'PROD',1,1,0,0),(3,'INNY',1,0,0,0),(4,'SUR',1,0,0,1);
                insert into s_alokacje values (1,1,'A','01','1','1'),(2,1,'A','01','1','2'),(3,1,'A','01','2','1');
                insert into produkty values (1,'Mąka pszenna','MAKA','');
                insert into S_partie values (1,1,'P1','2027-01-31'),(2,1,'P2','2026-12-31'),(3,1,'P3','2026-06-30');
                insert into DOK_PZ values (1,1);
                insert into DOK_PZ_ZAWART values (1,1,1,1,1,10,10,2.5,3.075,25,30.75,25,1);
                insert into STANY_MAGAZYNOWE values (1,1,1,1,1,10),(2,1,1,2,2,4),(3,2,1,1,0,6);
                insert into Urzadzenia values ('T1','1','jan','tok'),('T3','3','jan','tok3'),
                    ('TA','1','administrator','tokA'),('TO','1','operator_a','tokO');
                insert into Uzytkownicy values (1,'jan');
                insert into Uzytkownicy_magazyny values (1,1,'#DODATEK');
                insert into SYS_SETUP_UZYTKOWNIKA values ('jan','TylkoGrPr','GR7');");
        }

        /// <summary>
        /// The folder and the database file inside it are removed after each test.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>Wiersze zapytania, kolumna pierwsza, łączone "#".</summary>
        private static string Sql(string sql)
        {
            // The command comes from connection.CreateCommand and not from the factory's
            // CreateCommand, so the SQL in these tests is written directly for SQLite, with || for
            // concatenation.
            ConnectionStringSettings ustawienia = ConfigurationManager.ConnectionStrings["emag"];
            using (DbConnection polaczenie = DbProviderFactories.GetFactory(ustawienia.ProviderName).CreateConnection())
            {
                polaczenie.ConnectionString = ustawienia.ConnectionString;
                polaczenie.Open();
                DbCommand polecenie = polaczenie.CreateCommand();
                polecenie.CommandText = sql;
                using (DbDataReader czytnik = polecenie.ExecuteReader())
                {
                    string wynik = "";
                    // The first column of every row is joined with "#": rows "a" and "b" give
                    // "a#b", and a statement with no result, such as an insert, gives "".
                    while (czytnik.Read()) { wynik += (wynik == "" ? "" : "#") + Convert.ToString(czytnik[0]); }
                    return wynik;
                }
            }
        }

        private string Stan() { return ws.Wypisz_rpm_stan("jan", "tok", "T1", "MAG1", "A-01", ""); }

        [Fact]
        public void Wypisz_rpm_stan_podaje_stan_kazdego_miejsca_regalu()
        {
            // Each entry is place code~place id~product~quantity; the third place is missing
            // because it has no stock.
            Assert.Equal("A-01-1-1~1~Mąka pszenna~10.0#A-01-1-2~2~Mąka pszenna~4.0", Stan());
        }

        [Fact]
        public void zmien_rpm1_przenosi_pozycje_i_jej_stan()
        {
            Assert.Equal("OK", ws.zmien_rpm1("jan", "tok", "T1", "DOK_PZ", "1", "1", "3"));
            // After the move, the document line and its stock row both point at place 3, and the
            // quantity of 10 is unchanged.
            Assert.Equal("3:3:10", Sql("select zalokacja_id||':'||ALOKACJA_ID||':'||ILOSC_RAZEM from DOK_PZ_ZAWART inner join STANY_MAGAZYNOWE on ID=IDD_SM"));
            Assert.Equal("A-01-1-2~2~Mąka pszenna~4.0#A-01-2-1~3~Mąka pszenna~10.0", Stan());
        }

        [Fact]
        public void zmien_rpm_dzieli_pozycje_na_dwa_miejsca()
        {
            // Places "#1#3" receive quantities "#4#6", and the two new lines are checked below.
            Assert.Equal("OK", ws.zmien_rpm("jan", "tok", "T1", "DOK_PZ", "1", "1", "#1#3", "#4#6", "#4#6"));
            Assert.Equal("2:1:4:4:10:12.3:10#3:3:6:6:15:18.45:15", Sql(@"select id_poz||':'||zalokacja_id||':'||Zddout_ilosc||':'||ilosc_na_magazyn
                ||':'||ZDDOUT_WART_N||':'||ZDDOUT_WART_B||':'||ZDDOUT_WART_NETTO_ODL from DOK_PZ_ZAWART order by id_poz"));
            Assert.Equal("A-01-1-1~1~Mąka pszenna~4.0#A-01-1-2~2~Mąka pszenna~4.0#A-01-2-1~3~Mąka pszenna~6.0", Stan());
        }

        [Fact]
        public void Wypisz_partie_dla_produkty_podaje_partie_ze_stanem_wg_terminu()
        {
            // P2 comes before P1 because its date 2026-12-31 is earlier; P3 is left out because it
            // has no stock.
            Assert.Equal("P2~2~2026-12-31~~~#P1~1~2027-01-31~~~", ws.Wypisz_partie_dla_produkty("jan", "tok", "T1", "MAG1", "MAKA"));
        }

        [Fact]
        public void Wypisz_partie_dla_produktyAL_podaje_miejsce_partii()
        {
            // The added stock row has quantity 0, and the expected answer still shows P1 only on
            // its first place.
            Sql("insert into STANY_MAGAZYNOWE values (4,1,1,1,3,0)");
            Assert.Equal("P2~2~2026-12-31~~A-01-1-2~2#P1~1~2027-01-31~~A-01-1-1~1", ws.Wypisz_partie_dla_produktyAL("jan", "tok", "T1", "MAG1", "MAKA"));
        }

        [Fact]
        public void Get_id_parti_termin_MagNskrPart_rozpoznaje_partie_bez_stanu()
        {
            // The lot comes as its code with the id in parentheses; here a lot with no stock is
            // still found.
            Assert.Equal("3~2026-06-30", ws.Get_id_parti_termin_MagNskrPart("jan", "tok", "T1", "MAKA", "P3(3)"));
        }

        [Fact]
        public void Get_last_id_parti_dla_parti_tylko_partia_ze_stanem()
        {
            Assert.Equal("1~2027-01-31", ws.Get_last_id_parti_dla_parti("jan", "tok", "T1", "MAG1", "MAKA", "P1(1)"));
            // P3 has no stock, so the answer is "".
            Assert.Equal("", ws.Get_last_id_parti_dla_parti("jan", "tok", "T1", "MAG1", "MAKA", "P3(3)"));
        }

        [Fact]
        public void Wypisz_stan_dla_partie_dla_produkty_sumuje_stan_partii()
        {
            // Only MAG1 counts: the 6 of lot 1 in PROD is not added to the 10.
            Assert.Equal("10", ws.Wypisz_stan_dla_partie_dla_produkty("jan", "tok", "T1", "MAG1", "MAKA", "1"));
        }

        [Fact]
        public void Wypisz_stan_dla_partie_dla_produktyAL_sumuje_stan_partii()
        {
            Assert.Equal("4", ws.Wypisz_stan_dla_partie_dla_produktyAL("jan", "tok", "T1", "MAG1", "MAKA", "2", "2"));
            // Lot 1 has nothing on place 2, so the answer is "" rather than "0".
            Assert.Equal("", ws.Wypisz_stan_dla_partie_dla_produktyAL("jan", "tok", "T1", "MAG1", "MAKA", "1", "2"));
        }

        [Fact]
        public void wpisz_ean_dla_asortymentu_zapisuje_kod_bez_CR_LF()
        {
            Assert.Equal("OK", ws.wpisz_ean_dla_asortymentu("jan", "tok", "T1", "MAKA", "5901234567890\r\n"));
            // The trailing CR LF from the scanner is not stored.
            Assert.Equal("5901234567890", Sql("select prod_kod_ean from produkty"));
        }

        [Fact]
        public void Drukuj_zapisuje_zlecenie_wydruku()
        {
            Assert.Equal("Drukuj-OK:'EMAG:KIER:WYDRUK'", ws.Drukuj("jan", "tok", "T1", "EMAG:KIER:WYDRUK", "MAG1", "KIER1", "G1", "4.2"));
            // Each argument of Drukuj is saved under its own key in program settings, and the
            // empty shop value is stored as well.
            Assert.Equal("Drukuj:Na:Serwerze:=EMAG:KIER:WYDRUK#Drukuj:Na:Serwerze:user=jan#Drukuj:Na:Serwerze:idurzadzenia=T1"
                + "#Drukuj:Na:Serwerze:mag=MAG1#Drukuj:Na:Serwerze:kier_naz_skrot=KIER1#Drukuj:Na:Serwerze:grupa_produkcyjna=G1"
                + "#Drukuj:Na:Serwerze:kurs=4.2#Drukuj:Na:Serwerze:sklep=", Sql("select klucz||'='||wartosc from SYS_SETUP_PROGR"));
        }

        [Fact]
        public void Wypisz_rodzaje_dokumentow_podaje_menu_magazynu_z_dodatkiem_uzytkownika()
        {
            // The menu ends with "DODATEK", jan's addition from Uzytkownicy_magazyny.
            Assert.Equal("STAN MAGAZYNU#PRZYJĘCIE ZEWNĘTRZNE#PRZYJĘCIE WG ZAMÓWIENIA#WYDANIE ZEWNĘTRZNE#PRZYJĘCIE Z INNEGO MAGAZYNU"
                + "#WYDANIE DO INNEGO MAGAZYNU#WYDANIE NA SKLEP#WYDANIE NA SKLEP WG ZAMÓWIENIA#ALOKACJA PZ#ALOKACJA MM#ALOKACJA ZMIANA#DODATEK",
                ws.Wypisz_rodzaje_dokumentow("jan", "tok", "T1", "MAG1"));
        }

        // Reguły i ścieżki błędów, na których opierają się zadania.

        [Fact]
        public void bledny_token_daje_Blad()
        {
            Assert.Equal("Błąd", ws.Wypisz_partie_dla_produkty("jan", "zly", "T1", "MAG1", "MAKA"));
        }

        [Fact]
        public void identyfikator_odrzucony_przez_LiczbaSql_daje_Blad_i_nic_nie_zmienia()
        {
            // Both "12,5" and an empty place are rejected before anything is written, as the
            // unchanged line and stock row show.
            Assert.Equal("Błąd", ws.zmien_rpm1("jan", "tok", "T1", "DOK_PZ", "1", "12,5", "3"));
            Assert.Equal("Błąd", ws.zmien_rpm1("jan", "tok", "T1", "DOK_PZ", "1", "1", ""));
            Assert.Equal("1:1:10", Sql("select zalokacja_id||':'||ALOKACJA_ID||':'||ILOSC_RAZEM from DOK_PZ_ZAWART inner join STANY_MAGAZYNOWE on ID=IDD_SM"));
        }

        [Fact]
        public void zmien_rpm_z_mniejsza_liczba_ilosci_niz_miejsc_daje_Blad_i_nic_nie_zmienia()
        {
            // Two places with one quantity are rejected, and the left join confirms that the
            // original line is still there.
            Assert.Equal("Błąd", ws.zmien_rpm("jan", "tok", "T1", "DOK_PZ", "1", "1", "#1#3", "#4", "#4"));
            Assert.Equal("1:1:10", Sql("select id_poz||':'||ALOKACJA_ID||':'||ILOSC_RAZEM from DOK_PZ_ZAWART left join STANY_MAGAZYNOWE on ID=IDD_SM"));
            Assert.Equal("A-01-1-1~1~Mąka pszenna~10.0#A-01-1-2~2~Mąka pszenna~4.0", Stan());
        }

        [Fact]
        public void warianty_AL_bez_miejsc_skladowania_odpowiadaja_jak_zwykle()
        {
            // PROD has no rows in s_alokacje, so saAlokacje gives "0" and the AL variants answer
            // like the plain ones, with an empty place field.
            Assert.Equal("P1~1~2027-01-31~~~", ws.Wypisz_partie_dla_produktyAL("jan", "tok", "T1", "PROD", "MAKA"));
            Assert.Equal("6", ws.Wypisz_stan_dla_partie_dla_produktyAL("jan", "tok", "T1", "PROD", "MAKA", "1", "0"));
        }

        [Theory]
        [InlineData("administrator", "TA", "tokA", "INNY", "STAN MAGAZYNU#PRZYJĘCIE ZEWNĘTRZNE#PRZYJĘCIE WG ZAMÓWIENIA#WYDANIE ZEWNĘTRZNE"
            + "#WYDANIE DO INNEGO MAGAZYNU#PRZYJĘCIE Z INNEGO MAGAZYNU#WYDANIE NA PRODUKCJĘ#ZWROT Z PRODUKCJI"
            + "#PONOWNE WYDANIE NA PRODUKCJĘ#WYDANIE NA PRODUKCJĘ WCZORAJSZĄ#INWENTARYZACJA")]
        [InlineData("operator_a", "TO", "tokO", "INNY", "STAN MAGAZYNU#PRZYJĘCIE ZEWNĘTRZNE#WYDANIE ZEWNĘTRZNE#WYDANIE DO INNEGO MAGAZYNU"
            + "#PRZYJĘCIE Z INNEGO MAGAZYNU#WYDANIE NA PRODUKCJĘ#ZWROT Z PRODUKCJI#WYDANIE NA PRODUKCJĘ WCZORAJSZĄ")]
        [InlineData("jan", "T1", "tok", "SUR", "STAN MAGAZYNU#PRZYJĘCIE ZEWNĘTRZNE#PRZYJĘCIE WG ZAMÓWIENIA#WYDANIE ZEWNĘTRZNE"
            + "#PRZYJĘCIE Z INNEGO MAGAZYNU#WYDANIE DO INNEGO MAGAZYNU#WYDANIE NA SKLEP#WYDANIE NA SKLEP WG ZAMÓWIENIA")]
        [InlineData("jan", "T1", "tok", "PROD", "STAN MAGAZYNU#WYDANIE NA PRODUKCJĘ#ZWROT Z PRODUKCJI#PONOWNE WYDANIE NA PRODUKCJĘ")]
        [InlineData("jan", "T1", "tok", "INNY", "brak uprawnień")]
        public void Wypisz_rodzaje_dokumentow_wg_uzytkownika_i_rodzaju_magazynu(string user, string idurzadzenia, string g, string mag, string menu)
        {
            // The same method gives different menus depending on user and warehouse, and "brak
            // uprawnień" for jan on INNY.
            Assert.Equal(menu, ws.Wypisz_rodzaje_dokumentow(user, g, idurzadzenia, mag));
        }

        [Fact]
        public void Wypisz_rodzaje_dokumentow_zapisane_pma186_ma_pierwszenstwo()
        {
            Sql("insert into SYS_SETUP_PROGR values ('pma186','STAN MAGAZYNU#INWENTARYZACJA')");
            // The stored pma186 list replaces the built-in menu, while the user's "DODATEK" is
            // still appended.
            Assert.Equal("STAN MAGAZYNU#INWENTARYZACJA#DODATEK", ws.Wypisz_rodzaje_dokumentow("jan", "tok", "T1", "MAG1"));
        }

        [Fact]
        public void Drukuj_inny_wydruk_urzadzenie_rodzaju_3_i_pusty_kurs()
        {
            Assert.Equal("Drukuj-BrakWydruku:'INNY'", ws.Drukuj("jan", "tok", "T1", "INNY", "MAG1", "KIER1", "G1", "4.2"));
            // An unknown print name saves nothing.
            Assert.Equal("", Sql("select wartosc from SYS_SETUP_PROGR"));
            Sql("insert into SYS_SETUP_PROGR values ('Drukuj:Na:Serwerze:kurs','4.2')");
            Assert.Equal("Drukuj-OK:'EMAG:KIER:WYDRUK'", ws.Drukuj("jan", "tok3", "T3", "EMAG:KIER:WYDRUK", "MAG1", "KIER1", "G1", ""));
            // On device T3 with an empty rate, the stored rate 4.2 becomes "1", and the production
            // group comes from jan's TylkoGrPr setting, "GR7", not from the argument G1.
            Assert.Equal("1#GR7", Sql("select wartosc from SYS_SETUP_PROGR where klucz in ('Drukuj:Na:Serwerze:kurs','Drukuj:Na:Serwerze:grupa_produkcyjna')"));
        }

        [Fact]
        public void wpisz_ean_dla_asortymentu_bez_bazy_daje_Blad()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(folder, "brak"));
            // With DataDirectory pointing at a folder that does not exist, the database cannot be
            // reached, and the method returns "Błąd" instead of throwing.
            Assert.Equal("Błąd", ws.wpisz_ean_dla_asortymentu("jan", "tok", "T1", "MAKA", "5901234567890"));
        }
    }
}
