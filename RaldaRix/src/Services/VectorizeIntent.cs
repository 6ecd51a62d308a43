/*
 * Vectorize request for a file; EmitText defaults to true and DefaultLayer to "AI_GEOM", a name
 * also in the default Layers pack.
 */
namespace RaldaRix.Services
{
    public sealed class VectorizeIntent : IntentBase
    {
        public VectorizeIntent() { Kind = IntentKind.Vectorize; }
        public string FilePath { get; set; }
        public bool EmitText { get; set; } = true;
        public string DefaultLayer { get; set; } = "AI_GEOM";
    }
}
