namespace Brarovo.Front.Api.EfstaSk.Protobase
{
    internal static class Constants
    {
        /// <summary>
        /// Stripped from the department code and the terminal name to make TL and TT, which the EFR
        /// joins with '_' into a configuration name and puts into a URL.
        /// </summary>
        public const string Separators = " _/\\?&#";
    }
}
