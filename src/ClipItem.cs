using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MultiClipboard
{
    /// <summary>클립 한 건의 내용 형식 하나 — 있는 그대로.</summary>
    internal class ClipFormat
    {
        /// <summary>
        /// Only meaningful for standard formats. Get(uint) ignores ids at or above 0xC000, the
        /// range Windows gives to registered formats, which are matched by Name.
        /// </summary>
        public uint Id;          // 표준 형식은 번호
        public string Name;      // 이름 있는 형식은 이름
        /// <summary>
        /// This must never be null, because Bytes reads Length from every entry.
        /// </summary>
        public byte[] Data;
    }

    internal class ClipItem
    {
        public DateTime Time = DateTime.Now;
        public string Source = "";

        // 내용 형식 모두
        public List<ClipFormat> Formats = new List<ClipFormat>();

        // 붙여넣는 방식을 고르기 위한 풀이
        public string Text;                 // 글 — 유니코드
        public List<string> Files;          // 파일 목록
        /// <summary>
        /// HasImage tests only this size, so a capture with an image must set a non-empty size even
        /// if Thumb is null.
        /// </summary>
        public Size ImageSize;              // 그림의 크기 — 그림이 없으면 비어 있음
        public Bitmap Thumb;                // 목록에 보여 줄 작은 그림
        public bool Rich;                   // 모양을 갖춘 글이 있음
        public bool Table;                  // 표 형식이 있음
        /// <summary>
        /// The match ignores case, so "excel" and "Excel" count as well.
        /// </summary>
        public bool FromExcel { get { return Source.Equals("EXCEL", StringComparison.OrdinalIgnoreCase); } } // 엑셀에서 복사함
        public bool CanPlain { get { return HasText || HasFiles; } } // 글로 풀 것이 있음
        public bool Partial;

        public string Key;

        public bool HasText { get { return !string.IsNullOrEmpty(Text); } }
        public bool HasImage { get { return !ImageSize.IsEmpty; } }
        public bool HasFiles { get { return Files != null && Files.Count > 0; } }
        /// <summary>
        /// This is summed as long so that many large formats cannot overflow an int.
        /// </summary>
        public long Bytes { get { return Formats.Sum(f => (long)f.Data.Length); } }
        public ClipFormat Get(uint id) { return Formats.FirstOrDefault(f => f.Id == id && id < 0xC000); }
        public ClipFormat Get(string name) { return Formats.FirstOrDefault(f => f.Name == name); }
    }
}
