/*
 * Declares enums for request intents, left or right sides and three alignment modes; Unknown comes
 * first, so it is the default intent.
 */
namespace RaldaRix.Services
{
    public enum IntentKind
    {
        Unknown,
        Answer,
        DrawLine,
        DrawCircle,
        DrawRectangle,
        DrawPolyline,
        Offset,
        Move,
        Rotate,
        Cleanup,
        Vectorize,
        ImportFile
    }

    public enum Side { Left, Right }

    public enum AlignmentMode { CenterLine, InteriorFace, ExteriorFace }
}
