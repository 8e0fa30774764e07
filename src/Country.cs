/*
 * Holds one country's code, display name and a code length, all stored as strings and filled in by
 * the constructor.
 */
namespace PC_ALTADOR
{
    public class Country
    {
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string CodeLen { get; set; }

        public Country(string countryCode, string countryName,string codeLen)
        {
            CountryCode = countryCode;
            CountryName = countryName;
            CodeLen = codeLen;
        }
    }
}
