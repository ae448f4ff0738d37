/*
 * Sources a detection result can come from; unset values read as Bom.
 */
namespace GarbeNex.Core.Models
{
    public enum DetectionMethod
    {
        Bom,
        Meta,
        Dobon,
        Heuristic,
        Failed,
    }
}
