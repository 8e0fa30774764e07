namespace PC_ALTADOR
{
    /// <summary>
    /// One line of "ALTADOR scale models.csv" (16 columns); the program reads the SAP code
    /// (column 0) and the model name (column 1).
    /// </summary>
    public class PlatformModel
    {
        public string SAPCode { get; }
        public string ModelName { get; }

        public PlatformModel(string sapCode, string modelName, string c2, string c3, string c4, string c5, string c6, string c7,
            string c8, string c9, string c10, string c11, string c12, string c13, string c14, string c15)
        {
            SAPCode = sapCode;
            ModelName = modelName;
        }
    }
}
