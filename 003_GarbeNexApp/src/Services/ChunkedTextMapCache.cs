/*
 * Caches, for a binary document, the text shown for each byte in the text column of the hex view.
 * Bytes are decoded in 4096-byte chunks with the current code page, and up to 64 chunks are kept,
 * evicting the least recently used. GetCell maps an offset to its chunk and position, building the
 * chunk on a miss; SetCodePage clears the cache when the code page changes.
 */
using System;
using System.Collections.Generic;
using AvaloniaHex.Document;

namespace GarbeNex.App.Services
{
    /// <summary>
    /// TextMapDataSource 用キャッシュ。
    /// 4 KB 単位でチャンク化し、最近アクセスした 64 チャンクを LRU で保持する。
    /// スクロール中の高速アクセス時でも 1 行 16 バイトの描画を逐次 decode する必要が無くなる。
    /// </summary>
    public sealed class ChunkedTextMapCache
    {
        private const int ChunkSize = 4096;
        private const int MaxCachedChunks = 64;

        /// <summary>
        /// The default 65001 is the UTF-8 code page.
        /// </summary>
        public int CodePage { get; private set; } = 65001;
        /// <summary>
        /// Bytes before this offset are shown as blanks and left out of decoding; changing it does
        /// not clear chunks that are already cached.
        /// </summary>
        public int LeadingSkip { get; set; } = 0;

        private readonly Dictionary<long, string[]> _cache = new();
        /// <summary>
        /// The most recently used chunk index is at the front and the eviction candidate is at the
        /// back; the list and _cache always hold the same set of indexes.
        /// </summary>
        private readonly LinkedList<long> _lru = new();

        public void Clear()
        {
            _cache.Clear();
            _lru.Clear();
        }

        public void SetCodePage(int codePage)
        {
            // Setting the same code page keeps the cache; any change discards every decoded chunk.
            if (CodePage == codePage) return;
            CodePage = codePage;
            Clear();
        }

        public string GetCell(IBinaryDocument document, long offset)
        {
            // A missing document or negative offset shows ".", while offsets past the end or
            // inside the skipped prefix show a blank.
            if (document == null || offset < 0) return ".";
            if ((ulong)offset >= document.Length) return " ";
            if (offset < LeadingSkip) return " ";
            long chunkIdx = offset / ChunkSize;
            var chunk = GetOrBuildChunk(document, chunkIdx);
            // For offset 5000, the chunk is 5000 / 4096 = 1 and the cell is 5000 - 4096 = 904.
            int cellIdx = (int)(offset - chunkIdx * ChunkSize);
            if (chunk == null || cellIdx < 0 || cellIdx >= chunk.Length) return ".";
            return chunk[cellIdx];
        }

        private string[]? GetOrBuildChunk(IBinaryDocument document, long chunkIndex)
        {
            if (_cache.TryGetValue(chunkIndex, out var cached))
            {
                Touch(chunkIndex);
                return cached;
            }
            long chunkStart = chunkIndex * ChunkSize;
            if (chunkStart < 0 || (ulong)chunkStart >= document.Length)
                return null;
            long total = (long)document.Length - chunkStart;
            // The last chunk may be shorter: a 5000-byte document has a second chunk of 904 bytes.
            int chunkSize = (int)Math.Min(ChunkSize, total);
            byte[] bytes = new byte[chunkSize];
            try
            {
                document.ReadBytes((ulong)chunkStart, bytes);
            }
            catch
            {
                // A failed read is not cached, so the same chunk is tried again on the next
                // access.
                return null;
            }
            string[] map;
            // The skip only applies inside chunk 0 and only when it is shorter than the chunk;
            // decoding starts after the skipped bytes so multibyte sequences begin where the real
            // data does.
            if (chunkIndex == 0 && LeadingSkip > 0 && LeadingSkip < chunkSize)
            {
                var sub = new byte[chunkSize - LeadingSkip];
                Array.Copy(bytes, LeadingSkip, sub, 0, sub.Length);
                var subMap = EncodedTextMapBuilder.Build(sub, CodePage);
                map = new string[chunkSize];
                // The skipped positions are padded with blanks so each map index still equals its
                // byte offset.
                for (int i = 0; i < LeadingSkip; i++) map[i] = " ";
                Array.Copy(subMap, 0, map, LeadingSkip, subMap.Length);
            }
            else
            {
                map = EncodedTextMapBuilder.Build(bytes, CodePage);
            }
            _cache[chunkIndex] = map;
            _lru.AddFirst(chunkIndex);
            // A new chunk goes to the front of the list, and trimming then evicts from the back.
            TrimLru();
            return map;
        }

        private void Touch(long chunkIndex)
        {
            // Find scans the list in order, which stays cheap because the list holds at most 64
            // nodes.
            var node = _lru.Find(chunkIndex);
            if (node == null) return;
            _lru.Remove(node);
            _lru.AddFirst(node);
        }

        private void TrimLru()
        {
            // The loop evicts from the tail until at most 64 chunks remain, removing each one from
            // both the list and the dictionary.
            while (_lru.Count > MaxCachedChunks)
            {
                var last = _lru.Last;
                if (last == null) break;
                _lru.RemoveLast();
                _cache.Remove(last.Value);
            }
        }
    }
}
