namespace norrirel
{
    public partial class ws_emag
    {
        /// <summary>"1" gdy magazyn o tej nazwie ma miejsca składowania (s_alokacje), inaczej "0".</summary>
        private string saAlokacje(string user, string g, string idurzadzenia, string mag)
        {
            string ile = pb1.Odczytaj(@"select count(*) from s_alokacje as sa inner join S_magazyny as m on sa.MAGAZYN_ID=m.mag_id
                    where m.[nazwa]=@mag", "@mag", mag);
            return ile.Equals("0") ? "0" : "1";
        }
    }
}
