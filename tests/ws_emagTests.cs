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
        private readonly string folder = Path.Combine(Path.GetTempPath(), "emag-" + Guid.NewGuid().ToString("N"));

        public ws_emagTests()
        {
            Directory.CreateDirectory(folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", folder);
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emag.sql")));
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

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>Wiersze zapytania, kolumna pierwsza, łączone "#".</summary>
        private static string Sql(string sql)
        {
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
                    while (czytnik.Read()) { wynik += (wynik == "" ? "" : "#") + Convert.ToString(czytnik[0]); }
                    return wynik;
                }
            }
        }

        [Fact]
        public void Wypisz_partie_dla_produkty_podaje_partie_ze_stanem_wg_terminu()
        {
            Assert.Equal("P2~2~2026-12-31~~~#P1~1~2027-01-31~~~", ws.Wypisz_partie_dla_produkty("jan", "tok", "T1", "MAG1", "MAKA"));
        }

        [Fact]
        public void bledny_token_daje_Blad()
        {
            Assert.Equal("Błąd", ws.Wypisz_partie_dla_produkty("jan", "zly", "T1", "MAG1", "MAKA"));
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
            Assert.Equal(menu, ws.Wypisz_rodzaje_dokumentow(user, g, idurzadzenia, mag));
        }

        [Fact]
        public void Wypisz_rodzaje_dokumentow_zapisane_pma186_ma_pierwszenstwo()
        {
            Sql("insert into SYS_SETUP_PROGR values ('pma186','STAN MAGAZYNU#INWENTARYZACJA')");
            Assert.Equal("STAN MAGAZYNU#INWENTARYZACJA#DODATEK", ws.Wypisz_rodzaje_dokumentow("jan", "tok", "T1", "MAG1"));
        }

        [Fact]
        public void wpisz_ean_dla_asortymentu_bez_bazy_daje_Blad()
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(folder, "brak"));
            Assert.Equal("Błąd", ws.wpisz_ean_dla_asortymentu("jan", "tok", "T1", "MAKA", "5901234567890"));
        }
    }
}
