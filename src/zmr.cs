namespace norrirel
{
    public static class zmr
    {
        /// <summary>
        /// Zamienia typograficzne cudzysłowy i apostrofy (z klawiatur "amerykańskich" i autokorekty)
        /// na zwykłe ' i ", tak aby następujące po nim podwojenie apostrofów obejmowało także je.
        /// </summary>
        public static string ReplaceAmrykany(string tekst)
        {
            foreach (char znak in "‘’‚‛′")
            {
                tekst = tekst.Replace(znak, '\'');
            }
            foreach (char znak in "“”„‟″")
            {
                tekst = tekst.Replace(znak, '"');
            }
            return tekst;
        }
    }
}
