/*
 * Exposes ASMX web methods for a mobile warehouse client. They list stock by storage location and
 * by batch, move a document line to one or several storage locations, set a product's EAN, store
 * print parameters and build the document-type menu. Each web method first checks the caller's
 * token through pb1.IsTokenOkIU, and on an exception it logs through pb1.dologuBłądIU and returns
 * "Błąd" instead of throwing. SQL is built as text: numeric inputs pass LiczbaSql, table names
 * pass TabelaSql, and most text values go through zmr.ReplaceAmrykany with doubled single quotes.
 * Methods with an AL suffix hand over to their plain variant when saAlokacje does not return "1"
 * for the warehouse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Services;

namespace norrirel
{
    public partial class ws_emag : System.Web.Services.WebService
    {
        /// <summary>
        /// Guards a value that is pasted unquoted into SQL. Parsing uses the invariant culture and
        /// allows only surrounding whitespace, a leading sign and a dot as the decimal point, so
        /// "12.5" and "-3" pass, while "1,5", "1e3", "" and null fail with FormatException. On
        /// success the original string is returned unchanged, surrounding spaces included, not a
        /// reformatted number.
        /// </summary>
        private static string LiczbaSql(string wartosc)
        {
            decimal liczba;
            if (!decimal.TryParse(wartosc, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                  CultureInfo.InvariantCulture, out liczba))
            {
                throw new FormatException("Niepoprawna wartość liczbowa: " + wartosc);
            }
            return wartosc;
        }

        /// <summary>
        /// Doubles every closing bracket so the name stays inside the [ ] delimiters it is placed
        /// in; for example "a]b" becomes "a]]b". Callers append "_zawart" or "_ZAWART" inside the
        /// brackets, so the argument is the table prefix, not the full name.
        /// </summary>
        private static string TabelaSql(string nazwa)
        {
            return nazwa.Replace("]", "]]");
        }

        /// <summary>
        /// Lists the occupied storage places of one rack in a warehouse. Each row's dane field is
        /// "MAGAZ-regal-polka-miejs~alokacja_id~prod_nazwa_id~quantity". The rack is matched on the
        /// joined "MAGAZ-regal" text, so a regal value of "A-01" selects places whose MAGAZ is "A"
        /// and regal is "01".
        /// </summary>
        [WebMethod]
        public string Wypisz_rpm_stan(string user, string g, string idurzadzenia
                                        , string mag, string regal, string tryb)
        {
            try
            {
                // A failed token check returns the same "Błąd" as an exception, so the caller
                // cannot tell the two apart from the reply.
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_rpm") == false) { return "Błąd"; }

                // The quantity subquery sums stock for the same location, product and warehouse as
                // the outer row, rounded to 3 decimals. The same subquery in the WHERE clause
                // drops combinations whose sum is zero, negative or NULL. DISTINCT collapses the
                // several STANY_MAGAZYNOWE rows that a single product can have at one place.
                string sql = string.Format(@"SELECT DISTINCT SA.MAGAZ+'-'+SA.regal+'-'+SA.polka+'-'+SA.miejs
                        +'~'+cast(isnull(SA.alokacja_id,'') as nvarchar) 
                        +'~'+p.prod_nazwa_id
                        +'~'+cast((Select round(sum(SM2.ILOSC_RAZEM),3) as Ilosc 
                            FROM [STANY_MAGAZYNOWE] as SM2 
                            WHERE sm2.ALOKACJA_ID = sa.alokacja_id
                              and sm2.prod_id = p.prod_id 
                              and sm.MAGAZYN_ID = sm2.MAGAZYN_ID) as nvarchar) 
                      as dane ,SA.MAGAZ,SA.regal,SA.polka,SA.miejs
                      FROM s_alokacje as SA 
                      inner join [STANY_MAGAZYNOWE] as SM on sm.ALOKACJA_ID = sa.alokacja_id 
                      inner join S_magazyny as m          on sa.MAGAZYN_ID = m.mag_id
                      inner join produkty as p            on p.prod_id=sm.prod_id 
                      where 1=1 
                      and m.[nazwa]='{0}' and SA.MAGAZ+'-'+SA.regal='{1}'
                      and isnull(
                        (Select round(sum(SM2.ILOSC_RAZEM),3) as Ilosc 
                            FROM [STANY_MAGAZYNOWE] as SM2 
                            WHERE sm2.ALOKACJA_ID = sa.alokacja_id
                              and sm2.prod_id = p.prod_id 
                              and sm.MAGAZYN_ID = sm2.MAGAZYN_ID),0 )> 0
                  order by SA.MAGAZ,SA.regal,SA.polka,SA.miejs"
                  , zmr.ReplaceAmrykany(mag).Replace("'", "''"), zmr.ReplaceAmrykany(regal).Replace("'", "''"));

                // Only dane is passed to the result helper. The MAGAZ, regal, polka and miejs
                // columns are still selected because SQL Server requires ORDER BY items to appear
                // in the select list when SELECT DISTINCT is used.
                string[] pola = new string[] { "dane", };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:Wypisz_rpm:" + ex.ToString());
                return "Błąd";
            }
        }


        /// <summary>
        /// Moves one document line to a single storage location by rewriting its zalokacja_id. The
        /// warehouse booking of the line is withdrawn first and applied again afterwards, so stock
        /// follows the line to its new place. zmien_rpm calls this when only one location is given.
        /// </summary>
        [WebMethod]
        public string zmien_rpm1(string user, string g, string idurzadzenia
                                          , string Tablica
                                          , string ddout_id
                                          , string id_poz
                                          , string alokacja_id
                                        
                                        )
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "zmien_rpm") == false) { return "Błąd"; }

                // All three numbers are validated while the SQL is formatted, so malformed input
                // throws here, before the warehouse effect is withdrawn on the next statement.
                string sql = string.Format(@"Update t set zalokacja_id={2} from [{3}_zawart] as t  where t.ddout_id={0} and id_poz={1}"
                                , LiczbaSql(zmr.ReplaceAmrykany(ddout_id)),
                                LiczbaSql(zmr.ReplaceAmrykany(id_poz)),
                                LiczbaSql(zmr.ReplaceAmrykany(alokacja_id)),
                                TabelaSql(Tablica));

                // The line's warehouse effect must be withdrawn before zalokacja_id changes;
                // setmagazynDOK_ below reapplies it for the new location.
                zmm.setmagazynDOKwyc_(user, g, idurzadzenia, Tablica, ddout_id, id_poz);

                // The table prefix is compared case-insensitively through ToUpper, so "dok_mmz"
                // also restricts the update to rows with tryb_kor='+'.
                if (Tablica.ToUpper().Equals("DOK_MMZ"))
                {
                    sql += " and tryb_kor='+'";
                }
                // The reply of Sql_Update is returned to the client as is; setmagazynDOK_ still
                // runs whatever that reply says.
                var wynik=pb1.Sql_Update(user, g, idurzadzenia, sql, "zalokacja_id");

                zmm.setmagazynDOK_(user, g, idurzadzenia, Tablica, ddout_id, id_poz);

                return wynik;

            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:zmien_rpm:" + ex.ToString());
                return "Błąd";
            }
        }                                
        /// <summary>
        /// Splits one document line across several storage locations. alokacje, ilosci and
        /// ilosci_NM are "#"-separated lists aligned by position. Each non-empty entry inserts a
        /// copy of the line with its own quantity, on-warehouse quantity and location, and the
        /// original line is deleted at the end. If anything fails after the original is withdrawn,
        /// the catch block removes the copies and books the original again.
        /// </summary>
        [WebMethod]
        public string zmien_rpm(string user, string g, string idurzadzenia
                                        , string Tablica
                                        , string ddout_id
                                        , string id_poz
                                        , string alokacje
                                        , string ilosci
                                        , string ilosci_NM
                                    )
        {
            // id_poz of the copies inserted so far; null until the original line is withdrawn.
            System.Collections.Generic.List<string> kopie = null;
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "zmien_rpm") == false) { return "Błąd"; }
                string[] alokacjaP1;
                // A leading "#" yields an empty first entry, for example "#10#11" splits into "",
                // "10" and "11". The loop below skips empty entries.
                alokacjaP1 = alokacje.Split(new string[] { "#" }, StringSplitOptions.None);
                pb1.dologuIU(user, g, idurzadzenia, @"zmien_rpm:dane1l:" + Tablica + ":" + alokacje + ":" + alokacjaP1.Length);

                // Exactly two parts, such as "#15" giving "" and "15", means a single target
                // location, so the simpler in-place update of zmien_rpm1 is used. A value without
                // any "#", such as "15", has one part and goes through the copy path instead.
                if (alokacjaP1.Length == 2)
                {
                    return zmien_rpm1(user, g, idurzadzenia,
                                            Tablica,
                                            ddout_id, id_poz,
                                            alokacjaP1[1]
                                        );
                }
                                    
                // kopie becomes non-null only after this call returns, so a failure up to here
                // skips the rollback in the catch block.
                zmm.setmagazynDOKwyc_(user, g, idurzadzenia, Tablica, ddout_id, id_poz);
                kopie = new System.Collections.Generic.List<string>();


                string[] ilosciP1;
                // ilosci and ilosci_NM are indexed with the same i as alokacje. If either list is
                // shorter, the index throws inside the loop and the rollback runs.
                ilosciP1 = ilosci.Split(new string[] { "#" }, StringSplitOptions.None);

                string[] ilosciNMP1;
                ilosciNMP1 = ilosci_NM.Split(new string[] { "#" }, StringSplitOptions.None);

                int i = 0;
                // Worked example: with alokacje "#10#11", ilosci "#2,5#1" and ilosci_NM "#2,5#1",
                // i=0 is skipped as empty, i=1 inserts a copy of 2.5 at location 10, and i=2
                // inserts a copy of 1 at location 11. If no entry is non-empty, no copy is made
                // and the original line is still deleted below.
                for (i = 0; i < alokacjaP1.Count(); i++)
                {
                    if (!alokacjaP1[i].Equals(""))
                    {
                        string kZa = "";
                        if (Tablica.ToUpper().Equals("DOK_MMZ"))
                        {
                      
                            // Gets the column names of the lines table minus the listed ones. The
                            // INSERT copies the remaining columns from the original row as they
                            // are. Quantity, on-warehouse quantity and location are supplied
                            // separately, and the other excluded columns, id_poz among them, are
                            // not copied.
                            kZa = pb1.PobierzNazwyKolumnBezWybranych(Tablica + "_ZAWART"
                                                           , "id_poz"
                                                    + ",zddout_wart_n#zddout_wart_b"
                                                    + "#Zddout_ilosc"
                                                    + "#ilosc_na_magazyn"
                                                    + "#zalokacja_id"
                                                    + "#id_poz"
                                                    + "#ZDDOUT_WART_VAT"
                                                    + "#ZDDOUT_WART_NETTO_ODL"
                                                    + "#Zddout_ILOSC_MAG_WYD"
                                                    + "#ilosc_ZWAZONA"
                                                    + "#ilosc_ZWAZONASZT"
                                                    + "#ZDDOUT_WART_VAT_ODL"
                                                    + "#IDD_SM"
                                                    + "#IDD_SMZ"
                                                    + "#ZDATA_UTWORZENIA"
                                                    + "#ZDATA_OPERACJI"
                                                    + "#Ilosc_zostalo"
                                                    + "#Zilosc_opak"
                                                    + "#ZDATA_TIMESTAMP"
                                                    + "#ZDATA_TIMESTAMP_IMP"
                                                    + "#zdata_exp_rec"
                                                    + "#WARTMAG"
                                                    + "#DATA_EXPORTU_ZEW_KH"
                                                    + "#data_wydruku_et"
                                                    );                            
                        }else{
                            kZa = pb1.PobierzNazwyKolumnBezWybranych(Tablica + "_ZAWART"
                                                        , "id_poz"
                                                    + ",zddout_wart_n#zddout_wart_b"
                                                    + "#Zddout_ilosc"
                                                    + "#ilosc_na_magazyn"
                                                    + "#zalokacja_id"
                                                    + "#id_poz"
                                                    + "#ZDDOUT_WART_VAT"
                                                    + "#ZDDOUT_WART_NETTO_ODL"
                                                    + "#Zddout_ILOSC_MAG_WYD"
                                                    + "#ilosc_ZWAZONA"
                                                    + "#ilosc_ZWAZONASZT"
                                                    + "#ZDDOUT_WART_VAT_ODL"
                                                    + "#IDD_SM"
                                                    + "#IDD_SMZ"
                                                    + "#ZDATA_UTWORZENIA"
                                                    + "#ZDATA_OPERACJI"
                                                    + "#Ilosc_zostalo"
                                                    + "#Zilosc_opak"
                                                    + "#ZDATA_TIMESTAMP"
                                                    + "#ZDATA_TIMESTAMP_IMP"
                                                    + "#zdata_exp_rec"
                                                    + "#WARTMAG"
                                                    + "#DATA_EXPORTU_ZEW_KH"
                                                    + "#data_wydruku_et"
                                                    );
                        }
                        // In the format string, {6} is the copied column list.
                        // Quantities arrive with either comma or dot as the decimal mark, so
                        // commas become dots before validation, for example "2,5" becomes "2.5".
                        // The source row is the original line, which still exists because it is
                        // deleted only after the loop.
                        string sql = string.Format(@"Insert into [{0}_ZAWART] ({6},Zddout_ilosc,ilosc_na_magazyn,zalokacja_id)
                        select {6},{3},{4},{5}
                        from [{0}_ZAWART] where ddout_id={1} and id_poz={2}"
                        , TabelaSql(Tablica)
                        , LiczbaSql(ddout_id)
                        , LiczbaSql(id_poz)

                        , LiczbaSql(ilosciP1[i].Replace(",", "."))
                        , LiczbaSql(ilosciNMP1[i].Replace(",", "."))
                        , LiczbaSql(alokacjaP1[i].Replace(",", "."))
                        , kZa
                       );
                        // Limits the source row to the tryb_kor='+' version of the line, so only
                        // one row per original is copied.
                        if (Tablica.ToUpper().Equals("DOK_MMZ"))
                        {
                            sql += " and tryb_kor='+'";
                        }
                        // Replies containing neither "Brak" nor "wykonano" are treated as failure.
                        // The exception sends control to the catch block, which undoes the copies
                        // made so far.
                        string wynik = pb1.WykonajIIN(user, g, idurzadzenia, sql);
                        if (wynik.Contains("Brak") == false
                            && wynik.Contains("wykonano") == false)
                        {
                            throw new System.Exception("Coś poszło nie tak");
                        }



                        // Finds the id_poz of the copy just inserted by taking the highest id_poz
                        // of the document. This relies on the new row receiving the largest id_poz
                        // of that document.
                        string max_id_poz = "-1";

                        string sql2 = string.Format(@"SELECT top 1 id_poz FROM [{0}_zawart] where ddout_id={1} order by id_poz  desc"
                            , TabelaSql(zmr.ReplaceAmrykany(Tablica))
                            , LiczbaSql(zmr.ReplaceAmrykany(ddout_id))
                            );
                        string[] pola = new string[] { "id_poz" };
                        string[] wynik1 = pb1.SQL_Select(user, g, idurzadzenia, sql2, pola);
                        // If the select returns no rows, wynik1[0] throws and the position stays
                        // "-1". The failure is only logged, so the split continues with "-1" as
                        // the copy's id_poz.
                        try
                        {
                            pb1.dologuIU(user, g, idurzadzenia, "max_id_poz:" + wynik1[0]);
                            max_id_poz = wynik1[0];
                        }
                        catch (Exception ex)
                        {
                            max_id_poz = "-1";
                            pb1.dologuIU(user, g, idurzadzenia, "Bład odczytu max_id_poz:" + sql2 + ":" + ex.ToString()); 
                        }
                        // The copy is recorded before its values are recalculated and booked, so a
                        // failure in the next steps still deletes it during rollback.
                        kopie.Add(max_id_poz);

                        // Recalculates values for every line of the document, not only the copy,
                        // as quantity times price rounded to 2 places. For example, 2.5 × 3.99 =
                        // 9.975 is stored as 9.98.
                        string Sql_up = "";
                        if (Tablica.ToUpper().Equals("DOK_MMZ"))
                        {
                            // For DOK_MMZ only rows with tryb_kor='+' are recalculated, and
                            // ZDDOUT_WART_NETTO_ODL is left untouched.
                            Sql_up = string.Format(@"Update t set 
                             ZDDOUT_WART_N =ROUND(Zddout_ilosc*ZDDOUT_CENA_N,2) 
                            ,ZDDOUT_WART_B =ROUND(Zddout_ilosc*ZDDOUT_CENA_B,2) 
                            from [{0}_ZAWART] as t where t.DDOUT_ID={1}"
                            , TabelaSql(zmr.ReplaceAmrykany(Tablica)), LiczbaSql(zmr.ReplaceAmrykany(ddout_id))
                            );
                            Sql_up += " and tryb_kor='+'";
                        }
                        else
                        {
                            Sql_up = string.Format(@"Update t set 
                             ZDDOUT_WART_N =ROUND(Zddout_ilosc*ZDDOUT_CENA_N,2) 
                            ,ZDDOUT_WART_NETTO_ODL =ROUND(Zddout_ilosc*ZDDOUT_CENA_N,2) 
                            ,ZDDOUT_WART_B =ROUND(Zddout_ilosc*ZDDOUT_CENA_B,2) 
                            from [{0}_ZAWART] as t where t.DDOUT_ID={1}"
                            , TabelaSql(zmr.ReplaceAmrykany(Tablica)), LiczbaSql(zmr.ReplaceAmrykany(ddout_id))
                            );
                        }
                        var wynik12= pb1.WykonajUPD(user, g, idurzadzenia, Sql_up);
                              
                        if (wynik12.Contains("Brak") == false
                            && wynik12.Contains("wykonano") == false)
                        {
                            throw new System.Exception("Coś poszło nie tak");
                        }


                        // Books the new copy in the warehouse at its own location. A reply
                        // containing "Błąd" aborts the split and triggers the rollback.
                        var respU = zmm.setmagazynDOK_(user, g, idurzadzenia, Tablica, ddout_id, max_id_poz);
                        if (respU.Contains("Błąd"))
                        {
                            throw new System.Exception("Coś poszło nie tak");
                        }

                    }
                }
                pb1.dologuIU(user, g, idurzadzenia, @"zmien_rpm:del" + alokacjaP1.Length.ToString());
                
                // The original line is removed only after all copies were inserted and booked. If
                // the loop throws, the catch below deletes the copies already made and books the
                // original again.
                string sql1 = string.Format(@"Delete from [{2}_zawart] where ddout_id={0} and id_poz={1}"
                    , LiczbaSql(zmr.ReplaceAmrykany(ddout_id))
                    , LiczbaSql(zmr.ReplaceAmrykany(id_poz)), TabelaSql(Tablica)
                    );
                if (Tablica.ToUpper().Equals("DOK_MMZ"))
                {
                    sql1 += " and tryb_kor='+'";
                }
                

                // Uses the same success test as the insert. A failure here also rolls back the
                // copies and re-books the original id_poz.
                var delText=pb1.WykonajDEL(user, g, idurzadzenia, sql1);

                if (delText.Contains("Brak") == false
                    && delText.Contains("wykonano") == false)
                {
                    throw new System.Exception("Coś poszło nie tak");
                }

                
                // Called for the deleted id_poz after the warehouse effect was withdrawn before the
                // loop.
                zmm.setmagazynDOK_(user, g, idurzadzenia, Tablica, ddout_id, id_poz);


                pb1.dologuIU(user, g, idurzadzenia, @"zmien_rpm:del" + alokacjaP1.Length.ToString());
                // "OK" is returned only after every copy, the delete and the final booking call
                // have succeeded.
                return "OK";

            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:zmien_rpm:" + ex.ToString());
                // A split that failed part way is undone: its copies are withdrawn and deleted, and
                // the original line is booked again.
                if (kopie != null)
                {
                    // Each recorded copy is first withdrawn from the warehouse and then deleted by
                    // a parameterized statement, in that order, so its stock effect is undone
                    // before the row disappears.
                    foreach (string kopia in kopie)
                    {
                        zmm.setmagazynDOKwyc_(user, g, idurzadzenia, Tablica, ddout_id, kopia);
                        pb1.Zmien("Delete from [" + TabelaSql(Tablica) + "_zawart] where ddout_id=@ddout_id and id_poz=@id_poz"
                            , "@ddout_id", ddout_id, "@id_poz", kopia);
                    }
                    // Books the original line again, restoring the warehouse effect withdrawn
                    // before the loop.
                    zmm.setmagazynDOK_(user, g, idurzadzenia, Tablica, ddout_id, id_poz);
                }
                return "Błąd";
            }
        }






        /// <summary>
        /// Lists batches of a product that have positive summed stock in the named warehouse,
        /// ordered by expiry date and then batch number. The product is matched on the column named
        /// by pb1.Pskr(), and the batch table name comes from pb1.Spartie().
        /// </summary>
        [WebMethod]
        public string Wypisz_partie_dla_produkty(string user, string g, string idurzadzenia
                                        , string mag
                                        , string naz_skrot
                                        )
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_partie_dla_produkty") == false) { return "Błąd"; }

                // dane has six "~"-separated fields: batch number, batch id, expiry and three
                // empty ones. The AL variant fills the last two with the location text and
                // alokacja_id, so a client can parse both replies the same way.
                string sql = string.Format(@"SELECT DISTINCT sp.Numer_parti+'~' +cast(sp.id_parti as nvarchar)+'~'+cast(isnull(sp.Termin_waznosci,'') as nvarchar)
                     +'~' 
                     +'~'
                     +'~'
                    as dane ,sp.Termin_waznosci ,sp.Numer_parti FROM " + pb1.Spartie() + @" as sp 
                  inner join produkty as p on sp.prod_id=p.prod_id 
                  inner join [STANY_MAGAZYNOWE] as SM 
                          on sm.id_parti = sp.id_parti 
                          and sm.prod_id = sp.prod_id 
                 inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id
                          and m.[nazwa] = '{1}'
                  where p." + pb1.Pskr() + @"='{0}' 
                 and isnull(
                    (Select round(sum(SM.ILOSC_RAZEM),3) as Ilosc 
                        FROM [STANY_MAGAZYNOWE] as SM inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id 
                        WHERE sm.id_parti = sp.id_parti 
                          and sm.prod_id = sp.prod_id 
                          and m.[nazwa] = '{1}'),0
                    )> 0
                 order by sp.Termin_waznosci,sp.Numer_parti"
                  , zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"), zmr.ReplaceAmrykany(mag).Replace("'", "''"));


                string[] pola = new string[] { "dane", };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:Wypisz_partie_dla_produkty:" + ex.ToString());
                return "Błąd";
            }
        }

        /// <summary>
        /// Lists batches of a product per storage location, for warehouses that use locations. When
        /// saAlokacje does not return "1", it returns the plain batch list instead, which makes its
        /// own token check.
        /// </summary>
        [WebMethod]
        public string Wypisz_partie_dla_produktyAL(string user, string g, string idurzadzenia
                                    , string mag
                                    , string naz_skrot
                                )
        {
            try
            {
                // Delegation happens before the token check of this method, so in that case only
                // the plain method's check applies.
                if (saAlokacje(user, g, idurzadzenia, mag).Equals("1") != true)
                {
                    return Wypisz_partie_dla_produkty(user, g, idurzadzenia, mag, naz_skrot);
                }
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_partie_dla_produktyAL") == false)
                { return "Błąd"; }

                // DISTINCT works on the whole row, so one batch stored in several locations
                // appears once per location. The positivity test sums stock per location.
                string sql = string.Format(@"SELECT DISTINCT sp.Numer_parti+'~' +cast(sp.id_parti as nvarchar)+'~'+cast(isnull(sp.Termin_waznosci,'') as nvarchar)
                     +'~' 
                     +'~'+isnull((select top 1 SA.MAGAZ+'-'+SA.regal+'-'+SA.polka+'-'+SA.miejs from s_alokacje as sa where  sm.ALOKACJA_ID = sa.alokacja_id ) ,'')
                     +'~'+cast(isnull(sm.alokacja_id,'') as nvarchar) as dane ,sp.Termin_waznosci ,sp.Numer_parti 
                       FROM " + pb1.Spartie() + @" as sp 
                  inner join produkty as p on sp.prod_id=p.prod_id 
                  inner join [STANY_MAGAZYNOWE] as SM on sm.id_parti = sp.id_parti and sm.prod_id = sp.prod_id 
                  inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id and m.[nazwa] = '{1}'
                  where p." + pb1.Pskr() + @"='{0}'  and sm.Alokacja_id<>0
                 and isnull(
                    (Select round(sum(SM2.ILOSC_RAZEM),3) as Ilosc 
                        FROM [STANY_MAGAZYNOWE] as SM2 inner join S_magazyny as m on sm2.MAGAZYN_ID = m.mag_id 
                        WHERE sm2.id_parti = sp.id_parti 
                          and sm2.prod_id = sp.prod_id 
                            and sm2.Alokacja_id = sm.Alokacja_id
                          and m.[nazwa] = '{1}'),0 
                    )> 0
                 order by sp.Termin_waznosci,sp.Numer_parti"
                  , zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"), zmr.ReplaceAmrykany(mag).Replace("'", "''"));
                string[] pola = new string[] { "dane", };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:Wypisz_partie_dla_produktyAL:" + ex.ToString());
                return "Błąd";
            }
        }
        
        /// <summary>
        /// Resolves a batch shown to the user as "Numer_parti(id_parti)", for example "A123(45)",
        /// back to its id and expiry date. It does not check stock. With the ordering used, the
        /// earliest expiry wins, and among equal expiry dates the highest id_parti wins.
        /// </summary>
        [WebMethod]
        public string Get_id_parti_termin_MagNskrPart(string user, string g, string idurzadzenia
                                        , string naz_skrot
                                        , string partia
                                    )
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Get_id_parti_termin_MagNskrPart") == false) { return "Błąd"; }

                // The batch text is rebuilt in SQL as Numer_parti + "(" + id_parti + ")" and
                // compared with the whole input, so the input must match that format exactly.
                string sql = string.Format(@"SELECT top 1 
                        id_parti
                        ,Termin_waznosci 
                      FROM " + pb1.Spartie() + @" as sp inner join produkty as p on sp.prod_id=p.prod_id where 
                      p." + pb1.Pskr() + @"='{0}' 
                      and sp.Numer_parti+'('+cast(id_parti as nvarchar)+')'='{1}' 
                      order by Termin_waznosci,id_parti desc"
                  , zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"), zmr.ReplaceAmrykany(partia).Replace("'", "''"));
                string[] pola = new string[] { "id_parti", "Termin_waznosci" };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:eMAG_Get_id_parti_termin_MagNskrPart:" + ex.ToString());
                return "Błąd";
            }
        }


        /// <summary>
        /// Like Get_id_parti_termin_MagNskrPart, but it also requires positive summed stock of the
        /// batch in the named warehouse. It has no [WebMethod] attribute, so it is not exposed by
        /// the service and can only be called from server code.
        /// </summary>
        public string Get_last_id_parti_dla_parti(string user, string g, string idurzadzenia
                                        , string mag
                                        , string naz_skrot
                                        , string partia
                                    )
        {
            try
            {
                // Uses the token check overload without a method name, unlike the web methods in
                // this class.
                if (pb1.IsTokenOkIU(user, g, idurzadzenia) == false) { return "Błąd"; }

                string sql = string.Format(@"SELECT top 1 id_parti,Termin_waznosci FROM " + pb1.Spartie() + @" as sp inner join produkty as p on sp.prod_id=p.prod_id where p." + pb1.Pskr() + @"='{0}' 
                 and isnull((Select round(sum(SM.ILOSC_RAZEM),3) as Ilosc FROM [STANY_MAGAZYNOWE] as SM inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id WHERE sm.id_parti = sp.id_parti and sm.prod_id = sp.prod_id and m.[nazwa] = '{1}'),0)> 0
                 and sp.Numer_parti+'('+cast(id_parti as nvarchar)+')'='{2}' order by Termin_waznosci,id_parti desc"
                  , zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"), zmr.ReplaceAmrykany(mag).Replace("'", "''"), zmr.ReplaceAmrykany(partia).Replace("'", "''"));
                string[] pola = new string[] { "id_parti", "Termin_waznosci" };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:eMAG_Get_last_id_parti_dla_parti:" + ex.ToString());
                return "Błąd";
            }
        }



        /// <summary>
        /// Returns the summed stock of one batch of the product in the warehouse, rounded to 3
        /// decimals. Without storage locations it delegates to the plain variant. Only stock at the
        /// location id_alokacja is summed.
        /// </summary>
        [WebMethod]
        public string Wypisz_stan_dla_partie_dla_produktyAL(string user, string g, string idurzadzenia
                                   , string mag
                                   , string naz_skrot
                                   , string id_parti
                                   , string id_alokacja
                               )
        {
             
            try
            {
                // Without locations in this warehouse, the stock of the batch over the whole
                // warehouse is returned, and id_alokacja is ignored.
                if (saAlokacje(user, g, idurzadzenia, mag).Equals("1") != true) 
                {
                    return Wypisz_stan_dla_partie_dla_produkty(user, g, idurzadzenia, mag, naz_skrot, id_parti);
                }
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_stan_dla_partie_dla_produktyAL") == false) 
                { return "Błąd"; }


                // id_parti passes LiczbaSql and is appended unquoted; id_alokacja is a parameter. A
                // sum over no rows yields NULL, so the helper gets an empty value.
                string sql = string.Format(@"Select replace(CAST(sum(SM.ILOSC_RAZEM)  AS decimal(19,3)),'.','.') as Ilosc FROM [STANY_MAGAZYNOWE] as SM inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id inner join produkty as p on sm.prod_id=p.prod_id 
                            WHERE m.[nazwa] = '{0}' and p." + pb1.Pskr() + @"='{1}' and sm.id_parti=" + LiczbaSql(zmr.ReplaceAmrykany(id_parti)) + " and sm.ALOKACJA_ID=@id_alokacja"
                 , zmr.ReplaceAmrykany(mag).Replace("'", "''"), zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"));
                string[] pola = new string[] { "Ilosc" };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola, "@id_alokacja", id_alokacja);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:Wypisz_stan_dla_partie_dla_produktyAL:" + ex.ToString());
                return "Błąd";
            }
        }
        /// <summary>
        /// Returns the summed stock of one batch of a product in the named warehouse across all
        /// locations, cast to three decimals. A non-numeric id_parti fails in LiczbaSql and is
        /// reported as "Błąd".
        /// </summary>
        [WebMethod]
        public string Wypisz_stan_dla_partie_dla_produkty(string user, string g, string idurzadzenia
                                        , string mag
                                        , string naz_skrot
                                        , string id_parti
                                    )
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_stan_dla_partie_dla_produkty") == false) { return "Błąd"; }

                string sql = string.Format(@"Select replace(CAST(sum(SM.ILOSC_RAZEM)  AS decimal(19,3)),'.','.') as Ilosc FROM [STANY_MAGAZYNOWE] as SM inner join S_magazyny as m on sm.MAGAZYN_ID = m.mag_id inner join produkty as p on sm.prod_id=p.prod_id 
                            WHERE m.[nazwa] = '{0}' and p." + pb1.Pskr() + @"='{1}' and sm.id_parti=" + LiczbaSql(zmr.ReplaceAmrykany(id_parti))
                 , zmr.ReplaceAmrykany(mag).Replace("'", "''"), zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"));
                string[] pola = new string[] { "Ilosc" };

                return pb1.SQL_Select_ciag_PZ_pusta(user, g, idurzadzenia, sql, pola);
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:Wypisz_stan_dla_partie_dla_produkty:" + ex.ToString());
                return "Błąd";
            }
        }
        
        /// <summary>
        /// Sets the EAN code of the product whose Pskr() column equals naz_skrot. Every product
        /// matching that value is updated.
        /// </summary>
        [WebMethod]
        public string wpisz_ean_dla_asortymentu(string user, string g, string idurzadzenia, string naz_skrot, string Kod_EAN)
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "wpisz_ean_dla_asortymentu") == false) { return "Błąd"; }
                // Trailing carriage returns and line feeds are trimmed from the scanned code
                // before it is stored, so "5901234123457\r\n" is saved without them.
                string sql = string.Format(@"Update PRODUKTY set prod_kod_ean='{0}' from produkty where " + pb1.Pskr() + " = '{1}'"
                      , zmr.ReplaceAmrykany(Kod_EAN.TrimEnd(new char[] { '\r', '\n' })).Replace("'", "''"), zmr.ReplaceAmrykany(naz_skrot).Replace("'", "''"));

                return pb1.Sql_Update(user, g, idurzadzenia, sql, "PROD_ID");
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:eMAG_wpisz_ean_dla_asortymentu:" + ex.ToString());
                return "Błąd";
            }
        }
        /// <summary>
        /// Stores the parameters of a server-side print as program settings under
        /// "Drukuj:Na:Serwerze:" keys; the print itself is not run here. It has no [WebMethod]
        /// attribute, and its token check sits outside the try block.
        /// </summary>
        public string Drukuj(string user, string g, string idurzadzenia, string wydruk, string mag, string kier_naz_skrot, string grupa_produkcyjna, string kurs)
        {
            if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Drukuj") == false) { return "Błąd"; }

            string wynik = "";
            // Only the "EMAG:KIER:WYDRUK" print, compared case-insensitively, is handled. Any
            // other name gets a "Drukuj-BrakWydruku" reply and nothing is saved.
            if (wydruk.ToUpper().Equals("EMAG:KIER:WYDRUK"))
            {
                try
                {
                    // For devices of kind "3", the production group given by the caller is
                    // replaced by the value stored in the user's "TylkoGrPr" setup.
                    if (zms.SYS_rodzaj_z_ID_urzadzenia(user, g, idurzadzenia).Equals("3"))
                    {
                        grupa_produkcyjna = zms.SYS_Setup_uzytkownia_READ_BN(user, g, idurzadzenia, "TylkoGrPr");
                    }

                    // This check runs after the device-kind check, so when it matches, "P2"
                    // replaces any group set above.
                    if (pb1.NIP.Equals("0000000000"))
                    {
                        grupa_produkcyjna = "P2";
                    }

                    // An empty exchange rate defaults to "1" before it is saved.
                    if (kurs.Equals(""))
                    {
                        kurs = "1";
                    }
                    // The print name is saved first, and the remaining keys follow it. The shop
                    // key is always cleared to an empty value.
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:", wydruk);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:user", user);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:idurzadzenia", idurzadzenia);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:mag", mag);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:kier_naz_skrot", kier_naz_skrot);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:grupa_produkcyjna", grupa_produkcyjna);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:kurs", kurs);
                    zms.SYS_Setup_zm_Progr_SAVE(user, g, idurzadzenia, "Drukuj:Na:Serwerze:sklep", "");
                    wynik = "Drukuj-OK:'" + wydruk + "'";
                }
                catch (Exception ex)
                {
                    pb1.dologuBłądIU(user, g, idurzadzenia, "Bład:Drukuj:" + ex.ToString());
                    wynik = "Błąd";
                }
            }
            else
            {
                return "Drukuj-BrakWydruku:'" + wydruk + "'";
            }
            return wynik;
        }

        /// <summary>
        /// Builds the "#"-separated list of document types the client shows as a menu for a user
        /// and warehouse. A stored "pma186" setting overrides the built-in lists. Any addmenu text
        /// configured for this user and warehouse is then appended.
        /// </summary>
        [WebMethod]
        public string Wypisz_rodzaje_dokumentow(string user, string g, string idurzadzenia, string mag)
        {
            try
            {
                if (pb1.IsTokenOkIU(user, g, idurzadzenia, "Wypisz_rodzaje_dokumentow") == false) { return "Błąd"; }
                pb1.dologuIU(user, g, idurzadzenia, "Wypisz_rodzaje_dokumentow:" + mag);

                // A non-empty "pma186" setting is used as the whole base list for every user and
                // warehouse, and the built-in lists below are skipped.
                string wynik = zms.SYS_Setup_Progr_READ_bezzm(user, g, idurzadzenia, "pma186");

                if (wynik.Equals(""))
                {
                    // User names are compared in lower case, so "Administrator" also receives the
                    // full list.
                    if (user.ToLower().Equals("administrator"))
                    {
                        wynik = @"STAN MAGAZYNU"
                                            + "#PRZYJĘCIE ZEWNĘTRZNE"
                                            + "#PRZYJĘCIE WG ZAMÓWIENIA"
                                            + "#WYDANIE ZEWNĘTRZNE"
                                            + "#WYDANIE DO INNEGO MAGAZYNU"
                                            + "#PRZYJĘCIE Z INNEGO MAGAZYNU"
                                            + "#WYDANIE NA PRODUKCJĘ"

                                            + "#ZWROT Z PRODUKCJI"
                                            + "#PONOWNE WYDANIE NA PRODUKCJĘ"
                                            + "#WYDANIE NA PRODUKCJĘ WCZORAJSZĄ"
                                            + "#INWENTARYZACJA"
                                            ;
                    }
                    else if (user.ToLower().Equals("operator_a") || user.ToLower().Equals("operator_b")
                           || user.ToLower().Equals("operator_c"))
                    {

                        // These three accounts receive a fixed list that does not depend on the
                        // warehouse.
                        wynik = @"STAN MAGAZYNU"
                                            + "#PRZYJĘCIE ZEWNĘTRZNE"
                                            + "#WYDANIE ZEWNĘTRZNE"
                                            + "#WYDANIE DO INNEGO MAGAZYNU"
                                            + "#PRZYJĘCIE Z INNEGO MAGAZYNU"
                                            + "#WYDANIE NA PRODUKCJĘ"
                                            + "#ZWROT Z PRODUKCJI"
                                            + "#WYDANIE NA PRODUKCJĘ WCZORAJSZĄ"
                                            ;
                    }
                    else
                    {
                        string[] pu = { "NAZWA" };
                        // For other users, the list depends on the warehouse type. The name is
                        // returned only for an active raw-material warehouse that is neither a
                        // production nor a trial warehouse.
                        string sqlS = "Select [nazwa] from S_magazyny WHERE Active<>0 and nazwa='" + zmr.ReplaceAmrykany(mag).Replace("'", "''") + "'"
                            + " and MAGProdukcyjny=0 AND MAGPROBY=0 and MAGSurowcowy<>0";
                        string mag1 = pb1.SQL_Select_ciag_PZ(user, g, idurzadzenia, sqlS, pu);

                        // An unmatched warehouse yields a reply different from mag, so the
                        // comparison fails and the production check below runs. The comparison is
                        // case-insensitive.
                        if (mag.ToLower() == mag1.ToLower())
                        {
                            wynik = "STAN MAGAZYNU"
                                                + "#PRZYJĘCIE ZEWNĘTRZNE"
                                                + "#PRZYJĘCIE WG ZAMÓWIENIA"
                                                + "#WYDANIE ZEWNĘTRZNE";
                            wynik += "#PRZYJĘCIE Z INNEGO MAGAZYNU"
                                + "#WYDANIE DO INNEGO MAGAZYNU";
                            wynik += "#WYDANIE NA SKLEP"
                               + "#WYDANIE NA SKLEP WG ZAMÓWIENIA";
                            // The allocation entries are offered only when the warehouse uses
                            // storage locations.
                            if (saAlokacje(user, g, idurzadzenia, mag).Equals("1"))
                            {
                                wynik += "#ALOKACJA PZ"
                                    + "#ALOKACJA MM"
                                    + "#ALOKACJA ZMIANA"
                                    ;
                            }
                        }
                        else
                        {
                            // The second query accepts any active production warehouse that is not
                            // a trial warehouse.
                            sqlS = "Select [nazwa] from S_magazyny WHERE Active<>0 and nazwa='" + zmr.ReplaceAmrykany(mag).Replace("'", "''") + "'"
                            + " and MAGProdukcyjny<>0 AND MAGPROBY=0  ";

                            mag1 = pb1.SQL_Select_ciag_PZ(user, g, idurzadzenia, sqlS, pu);

                            if (mag.ToLower() == mag1.ToLower())
                            {
                                wynik = "STAN MAGAZYNU"
                                    + "#WYDANIE NA PRODUKCJĘ"
                                    + "#ZWROT Z PRODUKCJI"
                                    + "#PONOWNE WYDANIE NA PRODUKCJĘ"
                                    ;
                            }
                            else
                            {
                                // Warehouses of neither type get "brak uprawnień" instead of a
                                // list; the addmenu text can still be appended to it below.
                                wynik = "brak uprawnień";
                            }
                        }
                    }

                }

                string[] pun = { "addmenu" };
                // Reads the extra menu text configured for this user and warehouse pair. Rows with
                // an empty or NULL addmenu are ignored.
                string sqlS3 = string.Format(@"
                                        select top 1 addmenu from Uzytkownicy_magazyny as um 
                                                       inner join Uzytkownicy as u on um.user_id=u.user_id 
                                                       inner join S_magazyny  as m on m.mag_id  =um.Magazyn_id 
                                                        where u.[NAZWISKO_UZYTKOWNIKA]='" + zmr.ReplaceAmrykany(user).Replace("'", "''") + @"' 
                                                            and m.nazwa='" + zmr.ReplaceAmrykany(mag).Replace("'", "''") + @"'
                                                            and addmenu<>'' and not addmenu is null
                                                    ");

                string addmenu = pb1.SQL_Select_ciag_PZ(user, g, idurzadzenia, sqlS3, pun);

                // The text is appended with no separator added, so any "#" must be part of the
                // stored value. A reply containing "invalid column name" is not appended, which
                // lets the menu still build when the addmenu column does not exist.
                if (addmenu.ToLower().Contains("invalid column name") != true)
                {
                    wynik += addmenu;
                }

                pb1.dologuIU(user, g, idurzadzenia, "Wypisz_rodzaje_dokumentow:" + wynik);
                return wynik;
            }
            catch (Exception ex)
            {
                pb1.dologuBłądIU(user, g, idurzadzenia, "Błąd:eMAG_Wypisz_rodzaje_dokumentow:" + ex.ToString());
                return "Błąd";
            }
        }
    }
}
