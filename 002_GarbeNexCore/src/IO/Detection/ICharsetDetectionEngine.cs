using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.IO.Detection
{
    public enum DetectionEngineKind
    {
        // Numeric values keep parity with the upstream ddc0 algorithm numbering so a
        // paste-from-upstream cheat-sheet against detstring (`ddc0.exe /gu1 …` etc.) still
        // lines up in logs and diagnostic output.
        DobonExtended = 0,
        UtfUnknown = 1,
        NkfManaged = 2,
    }

    public interface ICharsetDetectionEngine
    {
        /// <summary>
        /// Settings may be null; the engine must then fall back to its own defaults.
        /// </summary>
        EncodingDetectionResult DetectFromBytes(byte[] bytes, EncodingSettings settings = null);
    }
}
