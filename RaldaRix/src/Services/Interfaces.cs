/*
 * Defines contracts for reading text from an image into vector entities and for asking whether a
 * command can run.
 */
using System.Collections.Generic;

namespace RaldaRix.Services
{
    /// <summary>Abstraction over text recognition.</summary>
    public interface ITextRecognizer
    {
        IEnumerable<VectorEntity> Recognize(string imagePath);
    }

    public interface IRuntimeCommandSurface
    {
        bool CanRun(string commandKey);
        string DescribeFallback(string commandKey);
    }
}
