namespace ZalteRio
{
    /// <summary>The QR modules of a payment payload: the program's own encoder (QrCode), which
    /// the receipts and the customer display use too, so every QR the till shows reads the same.</summary>
    public static class QrEncoder
    {
        /// <summary>The modules, [row, column], true for dark, without the quiet zone.</summary>
        public static bool[,] Encode(string text)
        {
            return QrCode.Encode(text ?? "");
        }
    }
}
