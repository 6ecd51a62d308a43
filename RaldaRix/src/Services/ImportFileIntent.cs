/*
 * Import-file intent whose only added data is a Filter string.
 */
namespace RaldaRix.Services
{
    public sealed class ImportFileIntent : IntentBase
    {
        public ImportFileIntent() { Kind = IntentKind.ImportFile; }
        public string Filter { get; set; }
    }
}
