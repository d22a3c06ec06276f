namespace ZalteRio
{
    /// <summary>
    /// The shape of a code a person types (CodeMask and CodeInput lay it out as it is typed).
    /// Placeholder is the template: 'X' one letter or digit, '0' one digit, any other character
    /// a separator the mask writes itself.
    /// </summary>
    public sealed class CodeFormat
    {
        public readonly string Placeholder;

        public CodeFormat(string placeholder) { Placeholder = placeholder; }

        /// <summary>A licence key: five groups of five (LicenseKeys.Grouped).</summary>
        public static readonly CodeFormat LicenceKey = new CodeFormat("XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");

        /// <summary>The six-character code that pairs a till (cloud branch or main till).</summary>
        public static readonly CodeFormat PairingCode = new CodeFormat("XXXXXX");

        /// <summary>A trial-extension code read out by support: twelve digits in threes of four.</summary>
        public static readonly CodeFormat ExtensionCode = new CodeFormat("0000-0000-0000");

        /// <summary>A prepaid licence card: twenty base-32 characters in fours.</summary>
        public static readonly CodeFormat LicenceCardCode = new CodeFormat("XXXX-XXXX-XXXX-XXXX-XXXX");

        /// <summary>The code that lets another shop join a desktop sync group.</summary>
        public static readonly CodeFormat SyncJoinCode = new CodeFormat("XXXX-XXXX");
    }
}
