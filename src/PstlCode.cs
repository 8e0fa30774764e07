namespace PC_ALTADOR
{
    /// <summary>
    /// One line of PostalCodeArea.csv (14 columns): column 2 is the key CheckPostalCode builds,
    /// 3 the area, 9 g and 10 the geo code.
    /// </summary>
    public class PstlCode
    {
        public string[] Columns { get; }

        public PstlCode(params string[] columns)
        {
            Columns = columns;
        }
    }
}
