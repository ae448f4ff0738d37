using System.Text;

namespace GarbeNex.Core.Engine
{
    /// <summary>Enh_xxx transforms; implementations registered by the registry.</summary>
    public interface IEnhancedTransform
    {
        string Tag { get; }
        /// <summary>
        /// Mutates the builder in place; callers read the transformed text back from the same
        /// instance.
        /// </summary>
        void Apply(StringBuilder sb);
    }
}
