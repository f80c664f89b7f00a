namespace Festplattenwarner
{
    internal static class FestplattenwarnerVersion
    {
        public const string Value = UpdateService.CurrentVersion;
    }
}
