using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// A piece of unfinished business tracked against the player.
    /// </summary>
    public sealed class OtbLoop
    {
        public LoopKind Kind;
        public string Subject = "";
        /// <summary>
        /// Signed, range -128..127.
        /// </summary>
        public sbyte Charge;
        public int OpenedGameTime;
        public int LastNudgedGameTime;
        public LoopState State;
        /// <summary>
        /// Heat and Severity are bytes, 0..255.
        /// </summary>
        public byte Heat;
        public byte Severity;
        public int Amount;
    }
}
