using System.Windows.Forms;

namespace MultiClipboard
{
    // 클립보드 형식 하나의 이름표와 내용
    public class ClipFormat
    {
        /// <summary>
        /// The clipboard format number as registered on this machine; Name is kept so a registered
        /// format can be looked up again by name.
        /// </summary>
        public uint Id;
        public string Name;
        public byte[] Data;
    }
}
