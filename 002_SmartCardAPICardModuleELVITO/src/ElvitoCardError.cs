/*
 * Holds one error message in a static field that all ElvitoCard objects share, so the last Update
 * wins and ErrorMessage returns only the latest text. The one-argument Update stores its text as
 * given. The two-argument Update splits a status word into its high byte (SW1) and low byte (SW2),
 * appends a category from SW1, and adds a key-loading detail from SW2 when the description is the
 * LoadKey failure text.
 */
using Galvira.SmartCard;

namespace SmartCardAPI.CardModule.ELVITO
{
    /// <summary>
    /// Will be shared among other classes/objects.
    /// </summary>
    public sealed class ElvitoCardError
    {
        /// <summary>
        /// Static and initially empty, so until the first Update, ErrorMessage returns an empty
        /// string.
        /// </summary>
        private static string errorMessage = "";

        /// <summary>
        /// Will replace the current error description
        /// </summary>
        /// <param name="newErrorMessage">New error message</param>
        public static void Update(string newErrorMessage)
        {
            errorMessage = newErrorMessage;
        }

        /// <summary>
        /// Will replace the current error description composed of the given description and the card Status Word (SW)
        /// </summary>
        /// <param name="description">Description</param>
        /// <param name="cardSW">Status Word</param>
        public static void Update(string description, int cardSW)
        {
            errorMessage = description;

            // Splits the status word: for example, 0x6982 gives SW1 0x69 and SW2 0x82.
            int cardSW1 = (cardSW & 0xFF00) >> 08;
            int cardSW2 = (cardSW & 0x00FF);

            // A success word discards the description entirely and skips all classification.
            if (cardSW == 0x9000)
            {
                errorMessage = "Received success SW.";
                return;
            }

            // SW1 selects exactly one category, and the category text is appended straight after
            // the description with no separator.
            if (cardSW1 == 0x69)
            {
                errorMessage += "Card cannot be accessed:";
            }
            else if (cardSW1 == 0x63)
            {
                errorMessage += "Authentication failed:";
            }
            else
            {
                errorMessage += "Invalid SW:";
            }

            errorMessage += " SW = " + CardHex.FromWord(cardSW);

            // The SW2 detail is added only when the description contains this exact text, which
            // LoadKey passes: with 0x6982, the result ends in the SW text, then ": Key not
            // found...".
            if (description.Contains("Could not load the key!"))
            {
                switch (cardSW2)
                {
                    case 0x00: errorMessage += ": Memory failure. Replace the key slots"; break;

                    case 0x82: errorMessage += ": Key not found. Supplied key number does not refer to a valid key."; break;

                    case 0x83: errorMessage += ": EAS is set. Inhibits loading a key if the EAS has been set to a value of 00"; break;

                    case 0x84: errorMessage += ": Format not valid. Key storage format is invalid, or key value if plain"; break;

                    case 0x85: errorMessage += ": Load key rejected by the reader."; break;

                    case 0x86: errorMessage += ": Administrator password required. If the set EAS APDU is properly formatted, but the EAS lock bit is already set in the reader."; break;

                    case 0x87: errorMessage += ": Load key operation not allowed."; break;

                    case 0x88: errorMessage += ": Cannot set EAS. When P1=EAS and P2=00"; break;

                    case 0x89: errorMessage += ": Cannot set position. Cannot write the key to the given position"; break;

                    default: errorMessage += ": Unknown load key error."; break;
                }
            }

            return;
        }

        /// <summary>
        /// Get the latest error message set.
        /// </summary>
        public static string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
        }

        public ElvitoCardError()
        {

        }
    } //ElvitoCardError class
}
