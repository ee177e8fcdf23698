namespace Brarovo.Front.Api.EfstaSk.Protobase
{
    internal static class Constants
    {
        /// <summary>
        /// Stripped from the department code and the terminal name to make TL and TT, which the EFR
        /// joins with '_' into a configuration name and puts into a URL; '-' and ' ' among them, as
        /// RestaurantHelpers.TransactionLocation gives ("A-1 2" becomes "A12").
        /// </summary>
        public const string Separators = " -_/\\?&#";
    }
}
