using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine
{
    /// <summary>バイナリ InquiryHook 経路へ丸ごと渡す疎通型 (Pattern / パス / evidence bytes)。</summary>
    public sealed record BinaryInquiryContext
    {
        /// <summary>
        /// Record equality compares these byte arrays by reference, not by content.
        /// ForwardBaseOffset is not required and is 0 when left unset.
        /// </summary>
        public required string FilePath { get; init; }

        /// <summary><see cref="InquiryByte.Forward"/> evidence。</summary>
        public required byte[] ForwardBytes { get; init; }

        /// <summary><see cref="InquiryByte.Search"/> evidence。</summary>
        public required byte[] SearchBytes { get; init; }

        /// <summary><see cref="InquiryByte.Back"/> evidence。</summary>
        public required byte[] BackBytes { get; init; }

        /// <summary><see cref="InquiryByte.SubstitutionProposal"/> evidence。</summary>
        public required byte[] SubstProposalBytes { get; init; }

        /// <summary>ヒットバイトの先頭位置。</summary>
        public required long MatchByteOffset { get; init; }

        /// <summary><see cref="ForwardBytes"/> の position 0 に対応する元ファイル座標。</summary>
        public long ForwardBaseOffset { get; init; }

        public required PatternEntry Pattern { get; init; }

        /// <summary>複数候補中の 0 始まりの一致番号。</summary>
        public required int MatchIndex { get; init; }
    }
}
