/*
 * Reads and saves program settings (SYS_SETUP_PROGR), user settings (SYS_SETUP_UZYTKOWNIKA) and
 * the device kind (Urzadzenia) through pb1's parameterised helpers. Each reader returns "" when no
 * row matches, because it goes through Odczytaj. Of the user, token and device arguments, only
 * user is used, and only in the user-setting query.
 */
namespace norrirel
{
    /// <summary>
    /// Odczyt i zapis ustawień programu (SYS_SETUP_PROGR), ustawień użytkownika
    /// (SYS_SETUP_UZYTKOWNIKA) i rodzaju urządzenia (Urzadzenia).
    /// </summary>
    public static class zms
    {
        public static string SYS_rodzaj_z_ID_urzadzenia(string user, string g, string idurzadzenia)
        {
            return pb1.Odczytaj("select rodzaj from Urzadzenia where idurzadzenia=@idurzadzenia", "@idurzadzenia", idurzadzenia);
        }

        public static string SYS_Setup_uzytkownia_READ_BN(string user, string g, string idurzadzenia, string klucz)
        {
            return pb1.Odczytaj("select wartosc from SYS_SETUP_UZYTKOWNIKA where uzytkownik=@user and klucz=@klucz"
                , "@user", user, "@klucz", klucz);
        }

        public static string SYS_Setup_Progr_READ_bezzm(string user, string g, string idurzadzenia, string klucz)
        {
            return pb1.Odczytaj("select wartosc from SYS_SETUP_PROGR where klucz=@klucz", "@klucz", klucz);
        }

        public static void SYS_Setup_zm_Progr_SAVE(string user, string g, string idurzadzenia, string klucz, string wartosc)
        {
            // The key is updated first and a row is inserted only when the update matched none, so
            // repeated saves of the same key change the one row rather than adding more.
            if (pb1.Zmien("update SYS_SETUP_PROGR set wartosc=@wartosc where klucz=@klucz", "@wartosc", wartosc, "@klucz", klucz) == 0)
            {
                pb1.Zmien("insert into SYS_SETUP_PROGR (klucz, wartosc) values (@klucz, @wartosc)", "@klucz", klucz, "@wartosc", wartosc);
            }
        }
    }
}
