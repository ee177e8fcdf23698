/*
 * Parses tax configuration entries of the form "NAME-rate" into an upper-cased name and an integer
 * rate.
 */
namespace Brarovo.Front.Api.EfstaSk.Extensions
{
    internal static class StringExtensions
    {
        private const int EXPECTED_SPLIT_PARTS_COUNT = 2;

        internal static bool TryParseTax(this string value, out string name, out int tax)
        {
            tax = 0;
            name = string.Empty;

            if (value == null)
            {
                return false;
            }
            if (value.Length == 0)
            {
                return false;
            }
            var split = value.Trim().Split(new[] { '-' });
            if (split.Length != EXPECTED_SPLIT_PARTS_COUNT)
            {
                return false;
            }
            name = split[0].Trim().ToUpper();
            // For " vat-20 " this yields "VAT" and 20, while "A-B-5" fails with three parts; on
            // failure the name may already be set and tax stays 0.
            return int.TryParse(split[1], out tax);
        }
    }
}
