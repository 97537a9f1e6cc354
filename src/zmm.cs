/*
 * Ties one document line (a row in the table named by Tablica plus "_ZAWART") to a stock row.
 * Posting inserts a STANY_MAGAZYNOWE row built from the line and its header, then stores its ID in
 * the line's IDD_SM. Reversal deletes the row that IDD_SM points to and clears IDD_SM. Both return
 * "OK" or, after logging through pb1, "Błąd".
 */
using System;

namespace norrirel
{
    /// <summary>
    /// Strona magazynowa pozycji dokumentu: wiersz STANY_MAGAZYNOWE, którego ID pozycja trzyma w IDD_SM.
    /// </summary>
    public static class zmm
    {
        /// <summary>
        /// Księguje stan pozycji: magazyn z nagłówka, towar, partia, alokacja i ilość z pozycji.
        /// Pozycja, której już nie ma, nie księguje niczego.
        /// </summary>
        public static string setmagazynDOK_(string user, string g, string idurzadzenia, string Tablica, string ddout_id, string id_poz)
        {
            try
            {
                // Tablica is wrapped in brackets with any ] doubled; the closing bracket comes
                // from each suffix in the query, "_ZAWART]" or "]".
                string tabela = "[" + Tablica.Replace("]", "]]");
                int ile = pb1.Zmien(@"insert into STANY_MAGAZYNOWE (MAGAZYN_ID, PROD_ID, ID_PARTI, ALOKACJA_ID, ILOSC_RAZEM)
                        select d.magazyn_id, z.prod_id, z.id_parti, z.zalokacja_id, z.ilosc_na_magazyn
                        from " + tabela + "_ZAWART] as z inner join " + tabela + @"] as d on d.ddout_id=z.ddout_id
                        where z.ddout_id=@ddout_id and z.id_poz=@id_poz"
                    , "@ddout_id", ddout_id, "@id_poz", id_poz);
                // Zero rows means no matching line or header, so IDD_SM is left unchanged.
                if (ile > 0)
                {
                    pb1.Zmien("update " + tabela + "_ZAWART] set IDD_SM=(select max(ID) from STANY_MAGAZYNOWE) where ddout_id=@ddout_id and id_poz=@id_poz"
                        , "@ddout_id", ddout_id, "@id_poz", id_poz);
                }
                return "OK";
            }
            catch (Exception ex)
            {
                // Any exception is logged with the full text instead of thrown. If the update
                // fails, the inserted stock row stays.
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:setmagazynDOK_:" + ex.ToString());
                return "Błąd";
            }
        }

        /// <summary>Wycofuje stan pozycji: usuwa wiersz wskazany przez IDD_SM i czyści IDD_SM.</summary>
        public static string setmagazynDOKwyc_(string user, string g, string idurzadzenia, string Tablica, string ddout_id, string id_poz)
        {
            try
            {
                string tabela = "[" + Tablica.Replace("]", "]]") + "_ZAWART]";
                // This delete must run before IDD_SM is cleared, because it finds the row through
                // IDD_SM.
                pb1.Zmien("delete from STANY_MAGAZYNOWE where ID in (select IDD_SM from " + tabela + " where ddout_id=@ddout_id and id_poz=@id_poz)"
                    , "@ddout_id", ddout_id, "@id_poz", id_poz);
                pb1.Zmien("update " + tabela + " set IDD_SM=null where ddout_id=@ddout_id and id_poz=@id_poz"
                    , "@ddout_id", ddout_id, "@id_poz", id_poz);
                return "OK";
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:setmagazynDOKwyc_:" + ex.ToString());
                return "Błąd";
            }
        }
    }
}
