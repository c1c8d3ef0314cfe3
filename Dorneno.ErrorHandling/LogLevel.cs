/*
 * Category names matching the strings the trace listener's level filter compares against.
 */
namespace Dorneno.ErrorHandling
{
 public static class LogLevels
    {
        public const string INFO ="Info";
        public const string ERROR ="Error";
        public const string CRITICAL ="Critical";
        public const string WARNING = "Warning";
    }
}
