/*
 * Holds one public string constant, VIAF_INDEX_LC_NACO, whose value is "LC".
 */
namespace melinked_data
{
    public static class KnownValues
    {
        public const string VIAF_INDEX_LC_NACO = "LC";
    }
}
