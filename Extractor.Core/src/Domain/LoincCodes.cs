namespace Extractor.Core.Domain
{
    public static class LoincCodes
    {


        // ReSharper disable once InconsistentNaming
        public const string SystolicBloodPressure = "8480-6";
        // ReSharper disable once InconsistentNaming
        public const string DiastolicBloodPressure = "8462-4";
    }
}
